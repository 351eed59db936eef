/*
 * Finds a network printer's WSD association endpoint by IPv4 address, pairs it through Windows,
 * and then polls until Windows has created a print queue for it. PairAndWaitAsync drives the flow.
 * It calls FindEndpointAsync, checks an existing pairing with ReadQueueStateAsync, pairs (custom
 * ConfirmOnly first, plain PairAsync as a fallback), then loops every 3 s over
 * ReadQueueStateAsync. PrinterNetScanLogic.WsdWaitStep decides whether to stop. Outcomes and
 * failures come back in a mutable Result rather than as exceptions. If pairing succeeded but no
 * acceptable queue appeared, the finally block unpairs the endpoint again.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace SysInfoWpf.Services;

/// <summary>
/// Ghép máy in <b>WSD</b> qua Windows để Windows tự tạo hàng đợi: gọi
/// <c>DeviceInformation.Pairing.Custom.PairAsync</c> (ConfirmOnly, lỗi thì fallback PairAsync thường),
/// rồi chờ Windows tự cài driver (Windows Update). Nếu đã ghép mà không có hàng đợi thật thì gỡ ghép.
/// </summary>
public static class PrinterWsdPairing
{
    private const string PIpAddress = "System.Devices.IpAddress";
    private const string PDeviceAddress = "System.Devices.Aep.DeviceAddress";
    private const string PContainer = "System.Devices.Aep.ContainerId";
    private const string PIsPaired = "System.Devices.Aep.IsPaired";
    private const string PCanPair = "System.Devices.Aep.CanPair";
    /// <summary>
    /// Property keys in "{fmtid} pid" form, read only from device nodes in ReadQueueStateAsync and
    /// stored as NodeDesc and NodeInf.
    /// </summary>
    private const string PDriverDesc = "{a8b865dd-2e3d-4094-ad97-e593a70c75d6} 4";
    private const string PDriverInf = "{a8b865dd-2e3d-4094-ad97-e593a70c75d6} 5";

    /// <summary>Số giây chờ thêm khi nút chỉ mang driver placeholder (Generic printer device)</summary>
    public const double PlaceholderGraceSec = 90d;

    /// <summary>
    /// Requested on every watcher and CreateFromIdAsync call so that Matches and ToEndpoint can
    /// read the IP, address, container and pairing properties.
    /// </summary>
    private static readonly string[] AepProps = { PIpAddress, PDeviceAddress, PContainer, PIsPaired, PCanPair };

    /// <summary>Tìm endpoint WSD (AEP) của máy in theo IP; null nếu không thấy trong thời hạn</summary>
    public static async Task<Endpoint?> FindEndpointAsync(string ip, TimeSpan maxWait, CancellationToken ct)
    {
        // An invalid address returns null at once, without starting a watcher.
        if (!PrinterNetScanLogic.IsValidIPv4(ip)) return null;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // watcher's event thread when a handler completes the task.
        var tcs = new TaskCompletionSource<Endpoint?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var w = DeviceInformation.CreateWatcher(PrinterNetScanLogic.WsdAepSelector(), AepProps, DeviceInformationKind.AssociationEndpoint);
        w.Added += (s, d) =>
        {
            // Only the first matching endpoint counts, because later TrySetResult calls are
            // no-ops. Exceptions from one device's properties are swallowed so that device cannot
            // break the watcher.
            try { if (Matches(d, ip)) tcs.TrySetResult(ToEndpoint(d)); } catch { }
        };
        // After the initial enumeration, endpoints have 8 more seconds to appear before the result
        // becomes null. With maxWait = 25 s and enumeration done at 3 s, a missing printer gives
        // null at about 11 s.
        w.EnumerationCompleted += (s, o) =>
        {
            // cho them 8 s de bat endpoint den muon
            Task.Delay(8000).ContinueWith(_ => tcs.TrySetResult(null));
        };
        // A watcher that stops or aborts ends the search with null.
        w.Stopped += (s, o) => tcs.TrySetResult(null);
        try
        {
            w.Start();
            using (ct.Register(() => tcs.TrySetCanceled()))
            {
                // Whichever comes first wins: the watcher outcome or maxWait. A timeout returns
                // null even while the watcher is still running.
                var done = await Task.WhenAny(tcs.Task, Task.Delay(maxWait)).ConfigureAwait(false);
                // Cancellation surfaces as OperationCanceledException rather than as a null
                // result.
                ct.ThrowIfCancellationRequested();
                // The status check avoids reading Result from a canceled task, which would throw.
                return done == tcs.Task && tcs.Task.Status == TaskStatus.RanToCompletion ? tcs.Task.Result : null;
            }
        }
        finally
        {
            try
            {
                // Stop is called only in states where it is allowed. Any other failure while
                // stopping is ignored.
                if (w.Status == DeviceWatcherStatus.Started || w.Status == DeviceWatcherStatus.EnumerationCompleted)
                    w.Stop();
            }
            catch { }
        }
    }

    private static bool Matches(DeviceInformation d, string ip)
    {
        // The IP property may arrive as a string array or as a single string. Both are normalized
        // to an array before matching.
        d.Properties.TryGetValue(PIpAddress, out var ipVal);
        d.Properties.TryGetValue(PDeviceAddress, out var addr);
        string[]? ips = ipVal as string[] ?? (ipVal is string one ? new[] { one } : null);
        return PrinterNetScanLogic.AepMatchesIp(ips, addr as string, ip);
    }

    private static Endpoint ToEndpoint(DeviceInformation d)
    {
        // The container ID is normalized to the bare "D" GUID form. A Guid is formatted directly,
        // and a string has its braces trimmed.
        d.Properties.TryGetValue(PContainer, out var c);
        return new Endpoint
        {
            Id = d.Id,
            Name = d.Name ?? "",
            ContainerId = c is Guid g ? g.ToString("D") : (c?.ToString() ?? "").Trim('{', '}'),
            IsPaired = d.Pairing.IsPaired,
            CanPair = d.Pairing.CanPair,
        };
    }

    /// <summary>Đọc nút thiết bị WSD theo ContainerId + hàng đợi Win32_Printer trên cổng WSD tương ứng</summary>
    public static async Task<QueueState> ReadQueueStateAsync(string? containerId)
    {
        var st = new QueueState();
        // An unparseable container ID returns an empty state (NodeId null, PortName empty), so
        // HasRealQueue is false.
        if (!Guid.TryParse(containerId ?? "", out var cid)) return st;
        // Lists every device node in the endpoint's container, requesting the two driver property
        // keys.
        var nodes = await DeviceInformation.FindAllAsync(
            "System.Devices.ContainerId:=\"{" + cid.ToString("D") + "}\"",
            new[] { PDriverDesc, PDriverInf },
            DeviceInformationKind.Device).AsTask().ConfigureAwait(false);
        // The first node whose instance ID yields a WSD port name is used. The rest are ignored.
        foreach (var n in nodes)
        {
            var port = PrinterNetScanLogic.WsdPortFromInstanceId(n.Id);
            if (port.Length == 0) continue;
            st.NodeId = n.Id;
            st.PortName = port;
            n.Properties.TryGetValue(PDriverInf, out var inf);
            n.Properties.TryGetValue(PDriverDesc, out var desc);
            st.NodeInf = inf as string ?? "";
            st.NodeDesc = desc as string ?? "";
            break;
        }
        // WMI is queried only when a WSD port was found. WMI errors are swallowed and leave
        // QueueName null.
        if (st.PortName.Length > 0)
        {
            try
            {
                using var searcher = Wmi.Searcher("SELECT Name, DriverName, PortName FROM Win32_Printer", 30);
                using var list = searcher.Get();
                foreach (ManagementObject m in list)
                {
                    using (m)
                    {
                        // A queue matches when its port name, trimmed, equals the node's WSD port,
                        // ignoring case.
                        if (!string.Equals((m["PortName"] as string ?? "").Trim(), st.PortName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        st.QueueName = m["Name"] as string ?? "";
                        st.QueueDriver = m["DriverName"] as string ?? "";
                        break;
                    }
                }
            }
            catch { }
        }
        return st;
    }

    /// <summary>Tìm endpoint, ghép, rồi chờ Windows tạo hàng đợi thật (hoặc báo không có driver / hết giờ)</summary>
    public static async Task<Result> PairAndWaitAsync(string ip, TimeSpan timeout, IProgress<string>? progress, Action<string>? log, CancellationToken ct)
    {
        var res = new Result();
        // Measures the whole call up to the finally block. TotalSeconds is set before any
        // unpairing, so unpair time is excluded.
        var total = Stopwatch.StartNew();
        Endpoint? ep = null;
        // Tells the finally block whether this call created a pairing that must be undone on
        // failure.
        bool paired = false;
        try
        {
            Report("Tìm máy in WSD " + ip + " qua Windows…");
            // The search has its own fixed 25 s limit. The caller's timeout governs only the wait
            // after pairing.
            ep = await FindEndpointAsync(ip, TimeSpan.FromSeconds(25), ct).ConfigureAwait(false);
            if (ep == null)
            {
                res.Message = "Windows không thấy máy in WSD ở " + ip + " (máy in tắt WSD / khác mạng / tường lửa chặn WSD 3702).";
                Log(res.Message);
                return res;
            }
            res.EndpointFound = true;
            res.EndpointName = ep.Name;
            Log("Endpoint WSD " + ip + ": “" + ep.Name + "” id=" + ep.Id + " container=" + ep.ContainerId
                + " paired=" + ep.IsPaired.ToString() + " canPair=" + ep.CanPair.ToString());

            // Fetches fresh pairing state instead of trusting the snapshot taken during discovery.
            var di = await DeviceInformation.CreateFromIdAsync(ep.Id, AepProps, DeviceInformationKind.AssociationEndpoint)
                .AsTask(ct).ConfigureAwait(false);
            // An existing pairing that already has an acceptable queue counts as success without
            // re-pairing. A pairing without a queue is removed and redone. An unpair failure is
            // ignored unless it is a cancellation.
            if (di.Pairing.IsPaired)
            {
                var cur = await ReadQueueStateAsync(ep.ContainerId).ConfigureAwait(false);
                if (cur.HasRealQueue)
                {
                    res.Ok = true;
                    res.AlreadyInstalled = true;
                    res.QueueName = cur.QueueName!;
                    res.DriverName = cur.QueueDriver;
                    res.PortName = cur.PortName;
                    res.Message = "Máy in đã được ghép sẵn: “" + cur.QueueName + "” (driver “" + cur.QueueDriver + "”).";
                    return res;
                }
                Log("Endpoint đã ghép nhưng chưa có hàng đợi → gỡ ghép rồi ghép lại.");
                try { await di.Pairing.UnpairAsync().AsTask(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { }
                // Re-read after unpairing so that CanPair and the pairing object reflect the new
                // state.
                di = await DeviceInformation.CreateFromIdAsync(ep.Id, AepProps, DeviceInformationKind.AssociationEndpoint)
                    .AsTask(ct).ConfigureAwait(false);
            }
            if (!di.Pairing.CanPair)
            {
                res.Message = "Windows báo không ghép được máy in WSD này (CanPair = false).";
                Log(res.Message);
                return res;
            }

            Report("Đang ghép máy in qua Windows (WSD)…");
            var sw = Stopwatch.StartNew();
            var custom = di.Pairing.Custom;
            // Only ConfirmOnly requests are accepted. Any other pairing kind is left unanswered.
            custom.PairingRequested += (s, e) =>
            {
                if (e.PairingKind == DevicePairingKinds.ConfirmOnly) e.Accept();
            };
            var status = (await custom.PairAsync(DevicePairingKinds.ConfirmOnly, DevicePairingProtectionLevel.None)
                .AsTask(ct).ConfigureAwait(false)).Status;
            // Any status other than Paired or AlreadyPaired triggers one retry with plain
            // PairAsync on a freshly fetched DeviceInformation.
            if (status != DevicePairingResultStatus.Paired && status != DevicePairingResultStatus.AlreadyPaired)
            {
                Log("Custom PairAsync(ConfirmOnly) = " + status.ToString() + " → thử PairAsync thường.");
                var fresh = await DeviceInformation.CreateFromIdAsync(ep.Id, AepProps, DeviceInformationKind.AssociationEndpoint)
                    .AsTask(ct).ConfigureAwait(false);
                status = (await fresh.Pairing.PairAsync(DevicePairingProtectionLevel.None)
                    .AsTask(ct).ConfigureAwait(false)).Status;
            }
            res.PairStatus = status.ToString();
            res.PairSeconds = sw.Elapsed.TotalSeconds;
            Log("Ghép WSD " + ip + ": " + status.ToString() + " sau " + res.PairSeconds.ToString("0.0") + " s.");
            // Pairing still failed after the fallback, so paired stays false and nothing is
            // unpaired.
            if (status != DevicePairingResultStatus.Paired && status != DevicePairingResultStatus.AlreadyPaired)
            {
                res.Message = "Windows không ghép được máy in (" + status.ToString() + ").";
                return res;
            }

            // From here on, every exit without Ok, including cancellation and exceptions, unpairs
            // in the finally block.
            paired = true;
            var wait = Stopwatch.StartNew();
            // Holds the elapsed second at which the current unbroken placeholder-only streak
            // began, or -1 when there is no streak. First seen at 12 s and checked at 60 s,
            // WsdWaitStep receives 48. Any other state resets it.
            double placeholderSince = -1d;
            while (true)
            {
                // The delay comes before the first read so Windows has time to act. Cancellation
                // throws here and ends the loop.
                await Task.Delay(3000, ct).ConfigureAwait(false);
                QueueState q;
                // A failed read counts as an empty state, so the loop keeps going until the
                // timeout decides.
                try { q = await ReadQueueStateAsync(ep.ContainerId).ConfigureAwait(false); }
                catch (Exception v)
                {
                    Log("Đọc trạng thái hàng đợi lỗi: " + v.Message);
                    q = new QueueState();
                }
                double sec = wait.Elapsed.TotalSeconds;
                if (q.IsPlaceholder && !q.HasRealQueue)
                {
                    if (placeholderSince < 0d) placeholderSince = sec;
                }
                else placeholderSince = -1d;

                // WsdWaitStep makes the decision from elapsed time, queue presence, placeholder
                // duration, grace and timeout. Any outcome not handled below just reports progress
                // and polls again.
                var step = PrinterNetScanLogic.WsdWaitStep(sec, q.HasRealQueue,
                    placeholderSince < 0d ? -1d : sec - placeholderSince, PlaceholderGraceSec, timeout.TotalSeconds);
                if (step == PrinterNetScanLogic.WsdWaitOutcome.QueueReady)
                {
                    res.Ok = true;
                    res.QueueName = q.QueueName!;
                    res.DriverName = q.QueueDriver;
                    res.PortName = q.PortName;
                    res.Message = "Windows đã cài máy in qua WSD: “" + q.QueueName + "”, driver “" + q.QueueDriver
                        + "” (cổng " + q.PortName + ", " + sec.ToString("0") + " s sau khi ghép).";
                    Log(res.Message);
                    return res;
                }
                if (step == PrinterNetScanLogic.WsdWaitOutcome.NoDriver)
                {
                    res.NoDriver = true;
                    res.Message = "Windows Update không có driver cho máy in này — Windows chỉ gán “Generic printer device” ("
                        + q.NodeInf + "), không tạo máy in.";
                    Log(res.Message + " Nút " + q.NodeId);
                    return res;
                }
                if (step == PrinterNetScanLogic.WsdWaitOutcome.Timeout)
                {
                    res.TimedOut = true;
                    res.Message = "Đã ghép nhưng sau " + timeout.TotalMinutes.ToString("0.#")
                        + " phút Windows vẫn chưa tạo máy in (chưa tải được driver từ Windows Update).";
                    Log(res.Message + " Nút=" + (q.NodeId ?? "(chưa có)") + " inf=" + q.NodeInf
                        + " hàng đợi=" + (q.QueueName ?? "(không)") + " driver=" + q.QueueDriver);
                    return res;
                }
                // The progress text follows the state: no device node yet, a placeholder driver
                // only, or a node with some other driver.
                Report(q.NodeId == null
                    ? "Đã ghép WSD — Windows đang tạo thiết bị máy in… " + sec.ToString("0") + " s"
                    : q.IsPlaceholder
                        ? "Đã ghép WSD — Windows đang tìm driver trên Windows Update… " + sec.ToString("0") + " s"
                        : "Đã ghép WSD — Windows đang cài driver… " + sec.ToString("0") + " s");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any stage lands here. The finally block still unpairs if pairing had
            // succeeded.
            res.Canceled = true;
            res.Message = "Đã hủy ghép WSD.";
            return res;
        }
        catch (Exception x)
        {
            res.Message = "Ghép WSD lỗi: " + x.Message;
            // The HResult is logged in hex because WinRT failures are often identified only by
            // that code.
            Log(res.Message + " (" + x.GetType().Name + " 0x" + x.HResult.ToString("X8") + ")");
            return res;
        }
        finally
        {
            res.TotalSeconds = total.Elapsed.TotalSeconds;
            // The cleanup calls pass no cancellation token, so unpairing still runs after the
            // caller has canceled.
            if (paired && !res.Ok && ep != null)
            {
                try
                {
                    var again = await DeviceInformation.CreateFromIdAsync(ep.Id, AepProps, DeviceInformationKind.AssociationEndpoint)
                        .AsTask().ConfigureAwait(false);
                    var un = await again.Pairing.UnpairAsync().AsTask().ConfigureAwait(false);
                    Log("Gỡ ghép WSD " + ip + " (không có hàng đợi): " + un.Status.ToString());
                }
                catch (Exception ex)
                {
                    Log("Gỡ ghép WSD " + ip + " lỗi: " + ex.Message);
                }
            }
        }

        // Log and Report swallow callback exceptions, so a faulty logger or progress sink cannot
        // abort pairing or cleanup.
        void Log(string m)
        {
            try { log?.Invoke(m); } catch { }
        }

        void Report(string m)
        {
            try { progress?.Report(m); } catch { }
        }
    }

    /// <summary>
    /// Snapshot of the endpoint's identity and pairing flags at discovery time. ContainerId is in
    /// bare "D" form or empty.
    /// </summary>
    public sealed class Endpoint
    {
        public bool IsPaired;
        public bool CanPair;
        public string Id = "";
        public string Name = "";
        public string ContainerId = "";
    }

    /// <summary>
    /// Ok is set only when a queue already existed or appeared while waiting. NoDriver, TimedOut
    /// and Canceled mark the other exits. Message is set on every path.
    /// </summary>
    public sealed class Result
    {
        public bool Ok;
        public bool EndpointFound;
        public bool AlreadyInstalled;
        public bool NoDriver;
        public bool TimedOut;
        public bool Canceled;
        public double PairSeconds;
        public double TotalSeconds;
        public string EndpointName = "";
        public string PairStatus = "";
        public string QueueName = "";
        public string DriverName = "";
        public string PortName = "";
        public string Message = "";
    }

    /// <summary>
    /// NodeId null means no WSD device node was found. QueueName null means no Win32_Printer uses
    /// that node's port.
    /// </summary>
    public sealed class QueueState
    {
        public string? NodeId;
        public string? QueueName;

        /// <summary>Nút WSD chỉ mang driver placeholder (Generic printer device)</summary>
        public bool IsPlaceholder => NodeId != null && PrinterNetScanLogic.IsGenericPlaceholderDriver(NodeInf, NodeDesc);

        /// <summary>Có hàng đợi in với driver chấp nhận được</summary>
        public bool HasRealQueue => QueueName != null && PrinterNetScanLogic.IsAcceptableQueueDriver(QueueDriver);

        public string NodeInf = "";
        public string NodeDesc = "";
        public string PortName = "";
        public string QueueDriver = "";
    }
}
