/*
 * Runs a line-based JSON bridge between a parent process on standard input and output and a native
 * point-of-sale device library. Program starts a Worker, which creates the native communication
 * handle, registers two callbacks, reconnects and announces readiness, then reads one request per
 * line and answers it with a JSON line that echoes the request id. A sale is validated and turned
 * into the device's basket shape, with money in hundredths. The worker sends it, then blocks until
 * the serial callback signals a matching fiscal result or the timeout runs out. Callbacks arrive
 * on native threads and share the receipt fields, the wait event and the connection state with the
 * request loop, and every console write goes through one locked writer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// P/Invoke surface of the native library: every call except createCommunication takes the handle
/// it returned, and strings cross as BSTRs in both directions.
/// </summary>
internal static class Native
{
    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr createCommunication([MarshalAs(UnmanagedType.BStr)] string companyName);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void deleteCommunication(IntPtr p);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void reconnect(IntPtr p);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int getActiveDeviceIndex(IntPtr p);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int sendBasket(IntPtr p, [MarshalAs(UnmanagedType.BStr)] string json);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int sendPayment(IntPtr p, [MarshalAs(UnmanagedType.BStr)] string json);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.BStr)]
    public static extern string getFiscalInfo(IntPtr p);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void setSerialInCallback(IntPtr p, SerialInCallback cb);

    [DllImport("IntegrationHubCpp.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void setDeviceStateCallback(IntPtr p, DeviceStateCallback cb);

    /// <summary>
    /// Instances of both delegate types are handed to native code as function pointers, so the
    /// managed side must keep them referenced for as long as the handle lives.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void SerialInCallback(int type, [MarshalAs(UnmanagedType.BStr)] string value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceStateCallback(bool connected, [MarshalAs(UnmanagedType.BStr)] string id);
}

/// <summary>
/// Holds one native handle for the whole process; requests are handled one at a time on the reading
/// thread, while OnSerial and OnState may run concurrently from native threads.
/// </summary>
internal sealed class Worker
{
    private readonly JavaScriptSerializer js = new JavaScriptSerializer();
    private IntPtr comm = IntPtr.Zero;
    private readonly object writeLock = new object();
    private readonly object saleLock = new object();
    /// <summary>
    /// Auto-reset, so one Set releases exactly one waiting sale and then clears itself.
    /// </summary>
    private AutoResetEvent receiptEvent = new AutoResetEvent(false);
    /// <summary>
    /// Kept in fields so the garbage collector cannot reclaim the delegates while native code still
    /// holds their pointers.
    /// </summary>
    private Native.SerialInCallback serialCb;
    private Native.DeviceStateCallback stateCb;
    /// <summary>
    /// Set by OnSerial and read by DoSale after the event fires; DoSale clears them before each
    /// send so a previous sale's result cannot be mistaken for the new one.
    /// </summary>
    private string lastRawReceipt = "";
    private Dictionary<string, object> lastReceipt;
    /// <summary>
    /// Basket id of the sale in progress; OnSerial ignores fiscal results whose non-empty basketID
    /// differs from it.
    /// </summary>
    private string saleBasketId = "";
    private string deviceId = "";
    /// <summary>
    /// Volatile because OnState writes it from a callback thread while request handlers read it.
    /// </summary>
    private volatile bool deviceConnected = false;

    public void Run()
    {
        try
        {
            // Makes relative paths resolve against the executable's folder rather than whatever
            // directory the parent process launched it from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            comm = Native.createCommunication("DORVIBEX POS");
            // A zero handle would make every later native call meaningless, so startup aborts into
            // the fatal event below.
            if (comm == IntPtr.Zero) throw new Exception("Beko IntegrationHub başlatılamadı.");

            serialCb = OnSerial;
            stateCb = OnState;

            // Callbacks are registered before reconnect so that state and serial events raised
            // during the connection attempt are not missed.
            Native.setSerialInCallback(comm, serialCb);
            Native.setDeviceStateCallback(comm, stateCb);

            try { Native.reconnect(comm); } catch { }
            // Gives the connection time to settle before the ready event, so an immediate status
            // request is less likely to see a stale index.
            Thread.Sleep(1200);

            SafeWrite(new Dictionary<string, object>{{"event","ready"},{"ok",true}});
        }
        catch (Exception ex)
        {
            // After a fatal startup error the worker exits without reading any requests.
            SafeWrite(new Dictionary<string, object>{{"event","fatal"},{"ok",false},{"error",ex.Message}});
            return;
        }

        string line;
        // The loop ends when standard input closes, which is the parent's way of stopping the
        // worker; only then is the native handle released.
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines are skipped silently, while a malformed line gets an error reply with no
            // id, since the id could not be read.
            if (line.Trim().Length == 0) continue;
            Dictionary<string, object> req = null;
            try
            {
                req = js.Deserialize<Dictionary<string, object>>(line);
            }
            catch (Exception ex)
            {
                SafeWrite(new Dictionary<string, object>{{"ok",false},{"error","Geçersiz JSON: " + ex.Message}});
                continue;
            }
            Handle(req);
        }

        try
        {
            if (comm != IntPtr.Zero) Native.deleteCommunication(comm);
        }
        catch { }
    }

    /// <summary>
    /// Dispatches on a case-insensitive cmd and echoes the request's id (possibly null) in every
    /// reply; any exception escaping a command becomes an ok=false reply instead of ending the
    /// loop.
    /// </summary>
    private void Handle(Dictionary<string, object> req)
    {
        object id = Get(req, "id");
        string cmd = S(Get(req, "cmd")).ToLowerInvariant();

        try
        {
            // Connection is reported as true if either the last device-state callback said
            // connected or the active device index is 1; either signal alone is enough.
            if (cmd == "status")
            {
                int active = SafeActiveIndex();
                string fiscal = SafeFiscal();
                SafeWrite(new Dictionary<string, object>{
                    {"id",id},{"ok",true},{"result",new Dictionary<string,object>{
                        {"active_device_index",active},
                        {"connected",deviceConnected || active==1},
                        {"device_id",deviceId},
                        {"fiscal_raw",fiscal}
                    }}
                });
                return;
            }

            if (cmd == "reconnect")
            {
                Native.reconnect(comm);
                // Waits briefly so a state callback from the reconnect can arrive before the
                // result is reported.
                Thread.Sleep(800);
                int active = SafeActiveIndex();
                SafeWrite(new Dictionary<string, object>{
                    {"id",id},{"ok",active==1 || deviceConnected},{"result",new Dictionary<string,object>{
                        {"active_device_index",active},
                        {"connected",deviceConnected || active==1},
                        {"device_id",deviceId}
                    }}
                });
                return;
            }

            if (cmd == "sale")
            {
                DoSale(id, req);
                return;
            }

            if (cmd == "payment")
            {
                DoPayment(id, req);
                return;
            }

            SafeWrite(new Dictionary<string, object>{{"id",id},{"ok",false},{"error","Bilinmeyen komut: " + cmd}});
        }
        catch (Exception ex)
        {
            SafeWrite(new Dictionary<string, object>{{"id",id},{"ok",false},{"error",ex.Message}});
        }
    }

    /// <summary>
    /// Checks run in a fixed order: empty basket, more than 60 lines, non-positive total,
    /// connection (with one reconnect attempt), then the fiscal receipt limit. The first failure
    /// sends one coded reply and stops, so nothing reaches the device unless every check passes.
    /// The lock keeps two sale requests from overlapping on the shared receipt fields and event.
    /// </summary>
    private void DoSale(object id, Dictionary<string, object> req)
    {
        lock (saleLock)
        {
        // A missing or non-object params yields null, which Get tolerates, so every field below
        // simply falls back to its default.
        Dictionary<string, object> p = AsDict(Get(req, "params"));
        ArrayList items = AsList(Get(p, "items"));
        ArrayList payments = AsList(Get(p, "payments"));
        if (items == null || items.Count == 0)
        {
            Fail(id, "BEKO_EMPTY_BASKET", "Sepet boş gönderilemez.");
            return;
        }
        if (items.Count > 60)
        {
            Fail(id, "BEKO_LINE_LIMIT", "Beko en fazla 60 ürün satırı kabul ediyor.");
            return;
        }

        decimal total = D(Get(p, "total"));
        if (total <= 0m)
        {
            Fail(id, "BEKO_ZERO_TOTAL", "Sepet tutarı sıfır veya negatif olamaz.");
            return;
        }

        int active = SafeActiveIndex();
        if (!deviceConnected && active != 1)
        {
            try { Native.reconnect(comm); Thread.Sleep(1000); } catch { }
            active = SafeActiveIndex();
            if (!deviceConnected && active != 1)
            {
                Fail(id, "BEKO_NOT_CONNECTED", "Beko POS cihazı bağlı değil.");
                return;
            }
        }

        string fiscal = SafeFiscal();
        // A fiscal info string that fails to parse, or has no receiptLimit, gives 0, which
        // disables the limit check.
        int receiptLimit = ParseReceiptLimit(fiscal);
        int totalKurus = Money(total);
        // Compares the total in hundredths with the device-reported limit; for example, total
        // 1500.50 becomes 150050 and is rejected if the limit is 150000, unless createInvoice is
        // true.
        if (receiptLimit > 0 && totalKurus > receiptLimit && !B(Get(p, "createInvoice")))
        {
            Fail(id, "BEKO_RECEIPT_LIMIT", "Fiş limiti aşıldı. Faturalı satışa geçiniz.");
            return;
        }

        string basketId = S(Get(p, "basketID"));
        // The basket id is what OnSerial matches results against, so a fresh GUID is generated
        // when the caller supplies none.
        if (basketId.Length == 0) basketId = Guid.NewGuid().ToString();

        Dictionary<string, object> basket = new Dictionary<string, object>();
        basket["basketID"] = basketId;
        basket["createInvoice"] = B(Get(p, "createInvoice"));
        basket["documentType"] = I(Get(p, "documentType"));
        basket["taxFreeAmount"] = 0;
        basket["isVoid"] = false;
        basket["isWayBill"] = false;
        basket["note"] = S(Get(p, "note"));

        decimal discount = D(Get(p, "discountTotal"));
        // Only a positive discount adds an adjust block, and its value is sent in hundredths like
        // every other amount.
        if (discount > 0m) basket["adjust"] = new Dictionary<string, object>{
            {"type",0},{"discountOrSurcharge",0},{"value",Money(discount)}
        };

        int dt = I(Get(p, "documentType"));
        // Only these three document types get the info receipt block, and each empty field falls
        // back to a default: the document number to the basket id and the date to today's local
        // date.
        if (dt == 9005 || dt == 9006 || dt == 9007)
        {
            Dictionary<string,object> inv = AsDict(Get(p,"invoiceInfo"));
            string docNo = inv != null ? S(Get(inv,"documentNo")) : "";
            string serial = inv != null ? S(Get(inv,"serialNo")) : "";
            string cName = inv != null ? S(Get(inv,"companyName")) : "";
            string subNo = inv != null ? S(Get(inv,"subscriberNo")) : "";
            string docDate = inv != null ? S(Get(inv,"documentDate")) : "";
            if (docNo.Length == 0) docNo = basketId;
            if (serial.Length == 0) serial = "DORVIBEX";
            if (cName.Length == 0) cName = "DORVIBEX POS";
            if (subNo.Length == 0) subNo = "DORVIBEX POS";
            if (docDate.Length == 0) docDate = DateTime.Now.ToString("yyyy-MM-dd");
            basket["infoReceiptInfo"] = new Dictionary<string, object>{
                {"documentNo", docNo},
                {"serialNo", serial},
                {"companyName", cName},
                {"subscriberNo", subNo},
                {"documentDate", docDate}
            };
        }

        ArrayList beItems = new ArrayList();
        foreach (object raw in items)
        {
            Dictionary<string, object> it = AsDict(raw);
            // Entries that are not JSON objects are dropped, so the line count sent can be lower
            // than the count checked above.
            if (it == null) continue;
            decimal qty = D(Get(it, "qty"));
            // A zero or negative quantity is sent as 1; quantity goes out in thousandths, so 1.5
            // becomes 1500 and 0.0005 rounds away from zero to 1.
            if (qty <= 0m) qty = 1m;
            decimal price = D(Get(it, "price"));
            int vat = I(Get(it, "vat"));
            // VAT is sent multiplied by 100, so a vat of 18 becomes taxPercent 1800; negative
            // values become 0, and a section of 0 or less becomes 1.
            if (vat < 0) vat = 0;
            int section = I(Get(it, "section"));
            if (section <= 0) section = 1;

            beItems.Add(new Dictionary<string, object>{
                {"barcode", S(Get(it, "barcode"))},
                {"name", S(Get(it, "name"))},
                {"pluNo", I(Get(it, "pluNo"))},
                {"price", Money(price)},
                {"sectionNo", section},
                {"taxPercent", vat * 100},
                {"type", 0},
                {"unit", S(Get(it, "unit")).Length > 0 ? S(Get(it,"unit")) : "Adet"},
                {"vatID", 0},
                {"limit", 0},
                {"quantity", (int)Math.Round(qty * 1000m, MidpointRounding.AwayFromZero)},
                {"paymentType", 0}
            });
        }
        basket["items"] = beItems;

        ArrayList bePayments = new ArrayList();
        if (payments != null)
        {
            foreach (object raw in payments)
            {
                Dictionary<string, object> pm = AsDict(raw);
                if (pm == null) continue;
                // Payments with a non-positive amount are skipped rather than rejected, and
                // operatorId is never below 1.
                int ptype = MapPaymentType(S(Get(pm, "type")).ToUpperInvariant());
                decimal amount = D(Get(pm, "amount"));
                if (amount <= 0m) continue;
                bePayments.Add(new Dictionary<string, object>{
                    {"description", PaymentDescription(ptype)},
                    {"amount", Money(amount)},
                    {"type", ptype},
                    {"operatorId", Math.Max(1, I(Get(pm, "operatorId")))}
                });
            }
        }
        // With no usable payments, the whole total is sent as a single payment of type 1 described
        // as cash.
        if (bePayments.Count == 0)
        {
            bePayments.Add(new Dictionary<string, object>{
                {"description", "Nakit"},
                {"amount", totalKurus},
                {"type", 1},
                {"operatorId", 1}
            });
        }
        basket["paymentItems"] = bePayments;

        Dictionary<string, object> customer = AsDict(Get(p, "customer"));
        if (customer != null)
        {
            basket["customerInfo"] = new Dictionary<string, object>{
                {"name", S(Get(customer, "name"))},
                {"taxID", S(Get(customer, "taxID"))},
                {"taxScheme", S(Get(customer, "taxScheme"))},
                {"country", "TÜRKİYE"},
                {"cityName", S(Get(customer, "cityName"))},
                {"region", S(Get(customer, "region"))},
                {"telephone", S(Get(customer, "telephone"))},
                {"email", S(Get(customer, "email"))}
            };
        }

        // Stale results are cleared and any pending signal is drained before sending, so the wait
        // below can only be released by a callback for this sale.
        lastReceipt = null;
        lastRawReceipt = "";
        saleBasketId = basketId;
        while (receiptEvent.WaitOne(0)) { }

        int sendResult = Native.sendBasket(comm, js.Serialize(basket));
        // Any return value other than 1 counts as a failed send, and the sale is reported as
        // failed without being retried.
        if (sendResult != 1)
        {
            Fail(id, "BEKO_SEND_FAILED", "Sepet Beko cihazına gönderilemedi; işlem tekrar gönderilmedi.");
            return;
        }
        int timeout = I(Get(p, "timeout"));
        // Timeouts below 10000 ms, including a missing value, become 90000 ms; for example, 5000
        // becomes 90000 while 15000 is kept.
        if (timeout < 10000) timeout = 90000;

        bool ok = receiptEvent.WaitOne(timeout);
        // On timeout the outcome is reported as uncertain, with the basket id, because the device
        // may still have printed the receipt.
        if (!ok || lastReceipt == null)
        {
            SafeWrite(new Dictionary<string, object>{
                {"id",id},{"ok",false},{"code","BEKO_RESULT_UNKNOWN"},{"uncertain",true},
                {"error","Sepet cihaza gönderildi ancak mali sonuç zamanında doğrulanamadı. Satış tekrar gönderilmedi; sepet korunuyor."},{"basket_id",basketId}
            });
            return;
        }

        int status = I(Get(lastReceipt, "status"));
        int receiptNo = I(Get(lastReceipt, "receiptNo"));
        int zNo = I(Get(lastReceipt, "zNo"));
        string message = S(Get(lastReceipt, "message"));

        // Success needs status 0 and a positive receipt number; the error callback's status of -1
        // always lands in the rejected branch.
        if (status == 0 && receiptNo > 0)
        {
            SafeWrite(new Dictionary<string, object>{
                {"id",id},{"ok",true},{"result",new Dictionary<string,object>{
                    {"basket_id",basketId},{"receipt_no",receiptNo},{"z_no",zNo},{"status",status},{"message",message},{"raw",lastRawReceipt}
                }}
            });
        }
        else
        {
            SafeWrite(new Dictionary<string, object>{
                {"id",id},{"ok",false},{"code","BEKO_DEVICE_REJECTED"},{"error",message.Length>0?message:"Beko ödeme/fiş işlemi başarısız."},{"result",lastReceipt}
            });
        }
        } // /lock
    }

    /// <summary>
    /// Sends a single payment command outside a sale, with the same amount, type and connection
    /// rules as a sale payment; it reports only whether the device accepted the command and does
    /// not wait for any callback.
    /// </summary>
    private void DoPayment(object id, Dictionary<string, object> req)
    {
        Dictionary<string, object> p = AsDict(Get(req, "params"));
        decimal amount = D(Get(p, "amount"));
        if (amount <= 0m)
        {
            Fail(id, "BEKO_PAYMENT_ZERO", "Ödeme tutarı sıfır veya negatif olamaz.");
            return;
        }

        int active = SafeActiveIndex();
        if (!deviceConnected && active != 1)
        {
            try { Native.reconnect(comm); Thread.Sleep(800); } catch { }
            active = SafeActiveIndex();
            if (!deviceConnected && active != 1)
            {
                Fail(id, "BEKO_NOT_CONNECTED", "Beko POS cihazı bağlı değil.");
                return;
            }
        }

        int ptype = MapPaymentType(S(Get(p, "type")).ToUpperInvariant());
        var pay = new Dictionary<string, object>{
            {"description", PaymentDescription(ptype)},
            {"amount", Money(amount)},
            {"type", ptype},
            {"operatorId", Math.Max(1, I(Get(p, "operatorId")))}
        };

        int res = Native.sendPayment(comm, js.Serialize(pay));
        if (res == 1)
        {
            SafeWrite(new Dictionary<string, object>{{"id",id},{"ok",true},{"result",new Dictionary<string,object>{
                {"sent",true},{"type",ptype},{"amount",Money(amount)}
            }}});
        }
        else
        {
            Fail(id, "BEKO_PAYMENT_SEND_FAILED", "Beko ödeme komutu cihaza gönderilemedi.");
        }
    }

    /// <summary>
    /// Matches keywords in a fixed order, so the first match wins: a type containing both a meal
    /// keyword and the card keyword maps to 7, not 3. Any text with no matching keyword maps to 1.
    /// </summary>
    private static int MapPaymentType(string tip)
    {
        tip = (tip ?? "").ToUpperInvariant();
        if (tip.Contains("YEMEK") || tip.Contains("TICKET") || tip.Contains("SODEXO") || tip.Contains("MULTINET")) return 7;
        if (tip.Contains("HAVALE") || tip.Contains("EFT") || tip.Contains("TRANSFER")) return 18;
        if (tip.Contains("CEK") || tip.Contains("ÇEK")) return 2;
        if (tip.Contains("CARI") || tip.Contains("CARİ") || tip.Contains("ACIK") || tip.Contains("AÇIK")) return 17;
        if (tip.Contains("KART")) return 3;
        return 1; // nakit
    }

    /// <summary>
    /// Each code returned by MapPaymentType has a description here, and any other code is described
    /// as cash.
    /// </summary>
    private static string PaymentDescription(int ptype)
    {
        if (ptype == 3) return "KrediKarti";
        if (ptype == 7) return "YemekKarti";
        if (ptype == 18) return "ParaTransferi";
        if (ptype == 2) return "Cek";
        if (ptype == 17) return "AcikHesap";
        return "Nakit";
    }

    /// <summary>
    /// Runs on a native thread. Only type 3 and type 9 messages affect a waiting sale, but every
    /// message is also forwarded to the parent as a serial event. Exceptions are swallowed so none
    /// propagate back into native code.
    /// </summary>
    private void OnSerial(int type, string value)
    {
        try
        {
            if (type == 3) // fiscal result
            {
                Dictionary<string,object> d = null;
                // An unparsable value leaves d null, so the message is forwarded but never
                // completes a sale.
                try { d = js.Deserialize<Dictionary<string,object>>(value ?? "{}"); } catch { }
                string resultBasketId = S(Get(d, "basketID"));
                // A result with no basketID is accepted as belonging to the current sale, while
                // one naming another basket is ignored.
                if (d != null && (resultBasketId.Length == 0 || resultBasketId == saleBasketId))
                {
                    lastReceipt = d;
                    lastRawReceipt = value ?? "";
                    receiptEvent.Set();
                }
            }
            else if (type == 9) // error
            {
                // Turns the error callback into a receipt with status -1 so the waiting sale ends
                // right away as rejected instead of timing out.
                lastReceipt = new Dictionary<string, object>{{"status",-1},{"message","Lütfen Beko satış uygulaması ekranına geçiniz."}};
                lastRawReceipt = value ?? "";
                receiptEvent.Set();
            }

            SafeWrite(new Dictionary<string, object>{{"event","serial"},{"type",type},{"value",value ?? ""}});
        }
        catch { }
    }

    /// <summary>
    /// Records the latest connection state and device id for status replies and the sale and
    /// payment checks, and forwards the change to the parent.
    /// </summary>
    private void OnState(bool connected, string id)
    {
        deviceConnected = connected;
        deviceId = id ?? "";
        SafeWrite(new Dictionary<string, object>{{"event","device_state"},{"connected",connected},{"device_id",deviceId}});
    }

    /// <summary>
    /// Exceptions from the native call become -1, which never equals 1 and so reads as not
    /// connected.
    /// </summary>
    private int SafeActiveIndex()
    {
        try { return Native.getActiveDeviceIndex(comm); } catch { return -1; }
    }

    private string SafeFiscal()
    {
        try { return Native.getFiscalInfo(comm) ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Returns the receiptLimit field of the fiscal info JSON, or 0 if the text is empty,
    /// unparsable or lacks the field.
    /// </summary>
    private int ParseReceiptLimit(string raw)
    {
        try
        {
            Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(raw);
            return I(Get(d, "receiptLimit"));
        }
        catch { return 0; }
    }

    private void Fail(object id, string code, string error)
    {
        SafeWrite(new Dictionary<string, object>{{"id",id},{"ok",false},{"code",code},{"error",error}});
    }

    /// <summary>
    /// Console output comes from the request loop and from callback threads, so the lock keeps each
    /// JSON reply on its own whole line, and the flush lets the parent read it at once.
    /// </summary>
    private void SafeWrite(object o)
    {
        lock (writeLock)
        {
            Console.WriteLine(js.Serialize(o));
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Returns null for a null dictionary or a missing key, which lets lookups chain without
    /// checks.
    /// </summary>
    private static object Get(IDictionary<string, object> d, string k)
    {
        object v;
        return d != null && d.TryGetValue(k, out v) ? v : null;
    }

    private static Dictionary<string, object> AsDict(object o)
    {
        return o as Dictionary<string, object>;
    }

    /// <summary>
    /// Converts an ArrayList, an object array or any other enumerable into an ArrayList; null and
    /// non-enumerable values give null.
    /// </summary>
    private static ArrayList AsList(object o)
    {
        if (o == null) return null;
        ArrayList a = o as ArrayList;
        if (a != null) return a;
        object[] arr = o as object[];
        if (arr != null) return new ArrayList(arr);
        IEnumerable en = o as IEnumerable;
        if (en != null)
        {
            ArrayList x = new ArrayList();
            foreach (object v in en) x.Add(v);
            return x;
        }
        return null;
    }

    private static string S(object o) { return o == null ? "" : Convert.ToString(o); }
    /// <summary>
    /// Conversion failures give 0 instead of throwing; a double such as 2.5 is rounded to even by
    /// Convert, giving 2.
    /// </summary>
    private static int I(object o)
    {
        if (o == null) return 0;
        try { return Convert.ToInt32(o); } catch { return 0; }
    }
    private static decimal D(object o)
    {
        if (o == null) return 0m;
        // Tries the invariant culture first so "12.5" parses the same on any machine, then falls
        // back to the current culture, then to 0.
        try { return Convert.ToDecimal(o, CultureInfo.InvariantCulture); }
        catch { try { return Convert.ToDecimal(o); } catch { return 0m; } }
    }
    /// <summary>
    /// Accepts booleans and the strings "true" and "false"; anything else that cannot be converted
    /// gives false.
    /// </summary>
    private static bool B(object o)
    {
        if (o == null) return false;
        try { return Convert.ToBoolean(o); } catch { return false; }
    }
    /// <summary>
    /// Converts a decimal amount to hundredths, rounding halves away from zero: 12.345 becomes 1235
    /// and -0.005 becomes -1.
    /// </summary>
    private static int Money(decimal tl)
    {
        return (int)Math.Round(tl * 100m, MidpointRounding.AwayFromZero);
    }
}

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        // Run returns only after startup fails or standard input closes, which ends the process.
        new Worker().Run();
    }
}
