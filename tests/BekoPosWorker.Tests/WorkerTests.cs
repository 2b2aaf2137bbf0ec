using System.Text.Json;
using Xunit;

namespace BekoPosWorker.Tests;

public class WorkerTests
{
    /// <summary>
    /// The items come to 2 × 12.5 + 80 = 105, and the 5 discount brings that to the total of 100,
    /// which the payments of 60 and 40 cover exactly.
    /// </summary>
    const string Sale = """{"id":1,"cmd":"sale","params":{"items":[{"name":"Ayran","qty":2,"price":12.5,"vat":10},{"name":"Durum","qty":1,"price":80,"vat":10}],"total":100,"discountTotal":5,"payments":[{"type":"KREDI KARTI","amount":60},{"type":"NAKIT","amount":40}]}}""";

    /// <summary>
    /// Each helper uses GetProperty, so if a field is missing the test fails with an exception
    /// rather than a failed assertion.
    /// </summary>
    static string Event(JsonElement line) => line.GetProperty("event").GetString()!;
    static bool Ok(JsonElement answer) => answer.GetProperty("ok").GetBoolean();
    static string Code(JsonElement answer) => answer.GetProperty("code").GetString()!;
    static JsonElement Result(JsonElement answer) => answer.GetProperty("result");

    /// <summary>
    /// The triple-dollar raw string needs three braces to interpolate, so items goes inside the
    /// array, and extra is appended straight after total, so it has to begin with a comma. For
    /// example, SaleOf(item, 150, ",\"createInvoice\":true") ends in
    /// "total":150,"createInvoice":true}}.
    /// </summary>
    static string SaleOf(string items, decimal total, string extra = "") =>
        $$$"""{"id":2,"cmd":"sale","params":{"items":[{{{items}}}],"total":{{{total}}}{{{extra}}}}}""";

    [Fact]
    public void StartReportsTheDeviceThenReady()
    {
        using var worker = new WorkerProcess();
        // The constructor reads lines until one is not device_state, so this asserts a single
        // device_state followed by ready.
        Assert.Equal(["device_state", "ready"], worker.StartLines.Select(Event));
        Assert.True(worker.StartLines[0].GetProperty("connected").GetBoolean());
        Assert.Equal("BEKO-STUB-1", worker.StartLines[0].GetProperty("device_id").GetString());
        Assert.True(Ok(worker.StartLines[1]));
    }

    [Fact]
    public void StatusReportsTheDeviceAndItsFiscalInfo()
    {
        using var worker = new WorkerProcess(receiptLimit: "500000");
        var answer = worker.Ask("""{"id":7,"cmd":"status"}""")[^1];
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        Assert.True(Ok(answer));
        Assert.Equal(1, Result(answer).GetProperty("active_device_index").GetInt32());
        Assert.True(Result(answer).GetProperty("connected").GetBoolean());
        Assert.Equal("BEKO-STUB-1", Result(answer).GetProperty("device_id").GetString());
        // fiscal_raw is a string that holds JSON, so it is checked by substring rather than
        // parsed.
        Assert.Contains("\"receiptLimit\":500000", Result(answer).GetProperty("fiscal_raw").GetString());
    }

    [Fact]
    public void ReconnectConnectsTheDeviceAgain()
    {
        using var worker = new WorkerProcess();
        // The id is a string here, which shows that the answer echoes the id back whatever its
        // JSON type.
        var lines = worker.Ask("""{"id":"r","cmd":"reconnect"}""");
        Assert.Equal("device_state", Event(lines[0]));
        Assert.Equal("r", lines[^1].GetProperty("id").GetString());
        Assert.True(Ok(lines[^1]));
        Assert.Equal(1, Result(lines[^1]).GetProperty("active_device_index").GetInt32());
    }

    [Fact]
    public void SalePrintsAReceiptAndTheNextSaleTheNextOne()
    {
        using var worker = new WorkerProcess();
        var lines = worker.Ask(Sale);
        Assert.Equal("serial", Event(lines[0]));
        Assert.Equal(3, lines[0].GetProperty("type").GetInt32());
        Assert.True(Ok(lines[^1]), lines[^1].ToString());
        int first = Result(lines[^1]).GetProperty("receipt_no").GetInt32();
        Assert.True(first > 0);
        Assert.Equal(1, Result(lines[^1]).GetProperty("z_no").GetInt32());

        var next = worker.Ask(Sale)[^1];
        Assert.Equal(first + 1, Result(next).GetProperty("receipt_no").GetInt32());
    }

    [Fact]
    public void SaleTakesNoLateResultOfAnEarlierSaleThatTimedOut()
    {
        // The 12000 ms delay is longer than the first sale's 10000 ms timeout but shorter than the
        // second's 30000 ms, so only the second sale can wait for its result.
        using var worker = new WorkerProcess(resultDelayMs: "12000");
        const string item = """{"name":"Kebap","price":150}""";
        Assert.Equal("BEKO_RESULT_UNKNOWN", Code(worker.Ask(SaleOf(item, 150, ""","basketID":"early","timeout":10000"""))[^1]));

        var next = worker.Ask(SaleOf(item, 150, ""","basketID":"next","timeout":30000"""))[^1];
        Assert.True(Ok(next), next.ToString());
        Assert.Equal(2, Result(next).GetProperty("receipt_no").GetInt32());
        // The receipt number 2 and the basketID next in raw show that this answer carries its own
        // result and not the late one from the sale that timed out.
        Assert.Contains("\"basketID\":\"next\"", Result(next).GetProperty("raw").GetString());
    }

    [Fact]
    public void PaymentIsSentWithItsTypeAndAmountInKurus()
    {
        using var worker = new WorkerProcess();
        var answer = worker.Ask("""{"id":3,"cmd":"payment","params":{"type":"Kredi Karti","amount":12.34}}""")[^1];
        Assert.True(Ok(answer));
        Assert.Equal(3, Result(answer).GetProperty("type").GetInt32());
        // 12.34 is sent as 1234, the amount multiplied by 100.
        Assert.Equal(1234, Result(answer).GetProperty("amount").GetInt32());
    }

    [Fact]
    public void LinesThatAreNotJsonOrNoCommandAreRefusedAndTheWorkerGoesOn()
    {
        using var worker = new WorkerProcess();
        var notJson = worker.Ask("not json")[^1];
        Assert.False(Ok(notJson));
        // The line cannot be parsed, so there is no id to echo back.
        Assert.False(notJson.TryGetProperty("id", out _));

        var unknown = worker.Ask("""{"id":4,"cmd":"refund"}""")[^1];
        Assert.Equal(4, unknown.GetProperty("id").GetInt32());
        Assert.False(Ok(unknown));
        Assert.EndsWith("refund", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public void SaleRefusesAnEmptyOverlongOrZeroBasket()
    {
        using var worker = new WorkerProcess();
        const string item = """{"name":"Ayran","price":10}""";
        Assert.Equal("BEKO_EMPTY_BASKET", Code(worker.Ask(SaleOf("", 10))[^1]));
        // The 61 copies of a 10-priced item give the total of 610, so only the line count is
        // wrong.
        Assert.Equal("BEKO_LINE_LIMIT", Code(worker.Ask(SaleOf(string.Join(",", Enumerable.Repeat(item, 61)), 610))[^1]));
        Assert.Equal("BEKO_ZERO_TOTAL", Code(worker.Ask(SaleOf(item, 0))[^1]));
    }

    [Fact]
    public void PaymentRefusesAZeroAmount()
    {
        using var worker = new WorkerProcess();
        Assert.Equal("BEKO_PAYMENT_ZERO", Code(worker.Ask("""{"id":5,"cmd":"payment","params":{"amount":0}}""")[^1]));
    }

    [Fact]
    public void SaleAndPaymentNeedAnAttachedDevice()
    {
        using var worker = new WorkerProcess(deviceId: "");
        Assert.False(worker.StartLines[0].GetProperty("connected").GetBoolean());
        Assert.Equal("BEKO_NOT_CONNECTED", Code(worker.Ask(Sale)[^1]));
        Assert.Equal("BEKO_NOT_CONNECTED", Code(worker.Ask("""{"id":6,"cmd":"payment","params":{"amount":5}}""")[^1]));
    }

    [Fact]
    public void SaleOverTheReceiptLimitNeedsAnInvoice()
    {
        using var worker = new WorkerProcess(receiptLimit: "10000");
        const string item = """{"name":"Kebap","price":150}""";
        Assert.Equal("BEKO_RECEIPT_LIMIT", Code(worker.Ask(SaleOf(item, 150))[^1]));
        // The same basket that was refused above is accepted once createInvoice is set.
        Assert.True(Ok(worker.Ask(SaleOf(item, 150, ""","createInvoice":true"""))[^1]));
    }

    [Fact]
    public void SaleWhosePaymentsFallShortIsRejectedByTheDevice()
    {
        using var worker = new WorkerProcess();
        // The single payment of 100 falls 50 short of the total of 150.
        var answer = worker.Ask(SaleOf("""{"name":"Kebap","price":150}""", 150, ""","payments":[{"type":"NAKIT","amount":100}]"""))[^1];
        Assert.Equal("BEKO_DEVICE_REJECTED", Code(answer));
        Assert.NotEqual(0, Result(answer).GetProperty("status").GetInt32());
    }
}
