using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BekoPosWorker.Tests;

/// <summary>The built worker started under mono with the device stand-in, spoken to a JSON line at a time as the point-of-sale program does.</summary>
sealed class WorkerProcess : IDisposable
{
    /// <summary>
    /// First throws if the build did not stamp a WorkerExe entry, so a missing path fails the test
    /// at once.
    /// </summary>
    static readonly string Exe = typeof(WorkerProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "WorkerExe").Value!;

    readonly Process process;

    /// <summary>The lines written at start, up to and including <c>ready</c> or <c>fatal</c>.</summary>
    public readonly List<JsonElement> StartLines = new();

    public WorkerProcess(string? deviceId = null, string? receiptLimit = null, string? resultDelayMs = null)
    {
        var start = new ProcessStartInfo("mono", $"\"{Exe}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // This matches the UTF-8 decoding of stdout set above, so non-ASCII item names read back
        // unchanged.
        start.Environment["LANG"] = "C.UTF-8";
        // A null argument leaves the stub's default in place; any other value, even empty, is
        // passed on.
        if (deviceId != null) start.Environment["BEKO_STUB_DEVICE_ID"] = deviceId;
        if (receiptLimit != null) start.Environment["BEKO_STUB_RECEIPT_LIMIT"] = receiptLimit;
        if (resultDelayMs != null) start.Environment["BEKO_STUB_RESULT_DELAY_MS"] = resultDelayMs;
        process = Process.Start(start)!;
        // Start is over at the first line that is not device_state, which should be ready or
        // fatal.
        do StartLines.Add(Read()); while (StartLines[^1].GetProperty("event").GetString() == "device_state");
    }

    /// <summary>Writes one request line; returns the events written before its answer, and the answer last.</summary>
    public List<JsonElement> Ask(string request)
    {
        process.StandardInput.WriteLine(request);
        process.StandardInput.Flush();
        var lines = new List<JsonElement>();
        // Lines carrying "event" come before the answer; the first line without it is the answer
        // and ends the read.
        do lines.Add(Read()); while (lines[^1].TryGetProperty("event", out _));
        return lines;
    }

    JsonElement Read()
    {
        var line = process.StandardOutput.ReadLineAsync();
        // The 20-second bound turns a silent worker into a failed test instead of a hang; a null
        // line means stdout closed.
        Assert.True(line.Wait(TimeSpan.FromSeconds(20)), "the worker wrote no line");
        Assert.NotNull(line.Result);
        return JsonDocument.Parse(line.Result!).RootElement;
    }

    public void Dispose()
    {
        // Closing stdin ends the worker's input; it gets 5 seconds to exit before it is killed.
        process.StandardInput.Close();
        if (!process.WaitForExit(5000)) process.Kill();
        process.Dispose();
    }
}
