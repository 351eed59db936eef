/*
 * Removes an uninstalled program's leftover services, drivers, scheduled tasks, firewall rules,
 * registry values and keys, and files or folders, backing each one up first so it can be undone
 * later. Clean keeps only checked items, sorts them by kind and creates a timestamped backup
 * folder. For each item it runs DeepGuard, calls the matching delete helper and collects the undo
 * records that helper returns. After each item it rewrites the whole undo list to deep.json.
 * Restore reads that manifest, replays the records newest first through the matching restore
 * helpers, and rechecks the guard rules before writing anything back. Registry trees are kept as
 * RegNode/RegVal snapshots: Capture/CaptureValue build them, and Restore/WriteValue/WriteNode
 * write them back.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>
/// Dọn vết sâu: dịch vụ, driver, tác vụ, quy tắc tường lửa. Mỗi món sao lưu rồi mới xoá, ghi sổ để hoàn tác, chỉ xoá món đã quét thấy thuộc chương trình (xem DeepMatch)
/// </summary>
internal static class DeepCleaner
{
    /// <summary>
    /// Name of the undo manifest inside each backup folder. IsDeepBackup recognises a deep backup
    /// by this file, Save writes it and Restore reads it.
    /// </summary>
    public const string Manifest = "deep.json";
    /// <summary>
    /// Path under the 64-bit local-machine view where each service or driver has a subkey named
    /// after the service.
    /// </summary>
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// Native service and file calls. Service handles returned as nint are closed with
    /// CloseServiceHandle in finally blocks inside DeleteService.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint OpenSCManagerW(string? machine, string? db, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint OpenServiceW(nint scm, string name, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(nint svc);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint h);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint svc, out SERVICE_STATUS st);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint svc, int control, out SERVICE_STATUS st);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? newName, int flags);

    /// <summary>
    /// Status block filled by QueryServiceStatus and ControlService. Only dwCurrentState is read.
    /// </summary>
    private struct SERVICE_STATUS { public int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint; }

    /// <summary>
    /// Outcome of Clean. Done tallies the kinds that succeeded. Failed and Errors list failed
    /// items. If the backup folder cannot be made, every item goes into Failed but Errors gets one
    /// entry. Reboot is set when a file or folder was scheduled for removal at restart. BackupDir
    /// is cleared when nothing was backed up.
    /// </summary>
    public sealed class Result
    {
        public DeepTally Done;
        public List<DeepItem> Failed = new();
        public List<string> Errors = new();
        public bool Reboot;
        public string BackupDir = "";
    }

    /// <summary>
    /// Returns the Vietnamese or English form of a user-facing message, depending on the current
    /// language setting.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Processing rank: services and drivers first, then tasks, firewall rules, values, whole keys,
    /// and shortcuts or files last; any other kind gets 6. OrderBy is stable, so items of equal
    /// rank keep their input order. For example, File, Service and Registry items run as Service,
    /// Registry, File.
    /// </summary>
    private static int Order(DeepKind k) => k switch
    {
        DeepKind.Service or DeepKind.Driver => 0,
        DeepKind.Task => 1,
        DeepKind.Firewall => 2,
        DeepKind.Startup or DeepKind.RegValue => 3,
        DeepKind.Registry => 4,
        DeepKind.Shortcut or DeepKind.File => 5,
        _ => 6
    };

    /// <summary>
    /// Returns false instead of throwing on a bad or unreadable path. A null dir becomes "", which
    /// checks deep.json relative to the current directory.
    /// </summary>
    public static bool IsDeepBackup(string dir)
    {
        try { return File.Exists(Path.Combine(dir ?? "", Manifest)); } catch (Exception) { return false; }
    }

    /// <summary>
    /// Only Checked items are processed. If none are checked, an empty Result is returned and no
    /// backup folder is created.
    /// </summary>
    public static Result Clean(IEnumerable<DeepItem> items, string appName)
    {
        var env = DeepSystem.Env();
        var res = new Result();
        var list = (items ?? Enumerable.Empty<DeepItem>()).Where(i => i.Checked).OrderBy(i => Order(i.Kind)).ToList();
        if (list.Count == 0) return res;
        string dir;
        try
        {
            var root = AdminBackupStore.Ensure("Uninstall");
            // The folder name is the timestamp, then the app name with every character other than
            // a letter, digit, dot, underscore or hyphen replaced by "_", then "_deep". For
            // example, "My App" at 14:05:09 gives "yyyyMMdd-140509_My_App_deep". A null appName
            // becomes "app".
            dir = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + System.Text.RegularExpressions.Regex.Replace(appName ?? "app", @"[^A-Za-z0-9._-]", "_") + "_deep");
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            // Without a backup folder there is nowhere to store moved files or the manifest, so
            // every item is reported failed and nothing is deleted.
            Diag.Log("Uninstall", "Warn", "deep backup dir", ex);
            res.Failed.AddRange(list);
            res.Errors.Add(L("Không tạo được thư mục sao lưu an toàn nên không xoá gì: ", "Could not create a safe backup folder, so nothing was removed: ") + Diag.UserReason(ex));
            return res;
        }
        res.BackupDir = dir;
        var undo = new List<DeepUndo>();
        // Checked service and driver names, compared case-insensitively. The set goes to
        // DeepGuard.Allowed and DeleteKey, and DeleteKey stores it in each Registry undo record so
        // the same owners can be rechecked on restore.
        var own = new HashSet<string>(list.Where(i => i.Kind == DeepKind.Service || i.Kind == DeepKind.Driver).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
        // One entry per successful item, later fed to DeepTally.Of.
        var hit = new List<DeepKind>();
        // Position in the sorted list, incremented for failures too. This gives each moved file or
        // folder its own files\n subfolder.
        int n = 0;
        foreach (var it in list)
        {
            try
            {
                // A guard refusal is thrown so it takes the same failure path as a delete error.
                if (!DeepGuard.Allowed(it, env, own)) throw new InvalidOperationException(L("bị chặn bởi danh sách cấm", "blocked by the safety list"));
                // Each helper returns the undo records it created, or null if the target was
                // already gone. In the null case the item still counts as done.
                List<DeepUndo>? u = it.Kind switch
                {
                    DeepKind.Service or DeepKind.Driver => DeleteService(it),
                    DeepKind.Task => DeleteTask(it, dir, n),
                    DeepKind.Firewall => DeleteFirewall(it),
                    DeepKind.Startup or DeepKind.RegValue => DeleteValue(it),
                    DeepKind.Registry => DeleteKey(it, own),
                    _ => MoveAway(it, dir, n, ref res.Reboot)
                };
                if (u != null) undo.AddRange(u);
                hit.Add(it.Kind);
            }
            catch (Exception ex)
            {
                res.Failed.Add(it);
                res.Errors.Add(it.Display + ": " + ex.Message);
                Diag.Log("Uninstall", "Warn", "deep clean " + it.Display, ex);
            }
            n++;
            // The full manifest is rewritten after every item, successful or not, so an
            // interruption leaves deep.json matching what has been removed so far.
            Save(dir, undo);
        }
        res.Done = DeepTally.Of(hit);
        // With at least one undo record, the folder is registered for a later undo. Otherwise the
        // folder is deleted (errors ignored) and BackupDir is cleared.
        if (undo.Count > 0) UninstallUndoStore.Add(dir, appName, null);
        else { try { Directory.Delete(dir, true); res.BackupDir = ""; } catch (Exception) { } }
        return res;
    }

    private static void Save(string dir, List<DeepUndo> undo)
    {
        // A write failure is logged silently and not propagated, so cleaning or restoring carries
        // on even if the manifest could not be updated.
        try { File.WriteAllText(Path.Combine(dir, Manifest), JsonSerializer.Serialize(undo, new JsonSerializerOptions { WriteIndented = true })); } catch (Exception ex) { Diag.Silent("DeepCleaner.Save", ex); }
    }

    /// <summary>
    /// Opens the hive and registry view that RealDeepReg.Map gives for a root name such as
    /// "HKLM64". The caller disposes the key.
    /// </summary>
    private static RegistryKey Base(string root) { var (h, v) = RealDeepReg.Map(root); return RegistryKey.OpenBaseKey(h, v); }

    // Chụp cả cây, gồm mọi giá trị gồm giá trị mặc định rỗng, và cả giá trị kiểu lạ kèm kiểu của nó.
    private static RegNode Capture(RegistryKey k, string name, int depth = 0)
    {
        var node = new RegNode { Name = name };
        foreach (var v in k.GetValueNames()) node.Values.Add(CaptureValue(k, v));
        // At depth 32 a node's values are still recorded, but its subkeys are not.
        if (depth < 32)
            foreach (var sub in k.GetSubKeyNames())
            {
                // Subkeys that cannot be opened are skipped.
                using var sk = k.OpenSubKey(sub, false);
                if (sk != null) node.Keys.Add(Capture(sk, sub, depth + 1));
            }
        return node;
    }

    private static RegVal CaptureValue(RegistryKey k, string vn)
    {
        var kind = k.GetValueKind(vn);
        // Reads the raw value without expanding %VAR%, so ExpandString data is stored as written.
        var raw = k.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var v = new RegVal { Name = vn, Kind = kind.ToString() };
        switch (kind)
        {
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString: v.Text = raw as string ?? ""; break;
            case RegistryValueKind.MultiString: v.Multi = raw as string[] ?? Array.Empty<string>(); break;
            // If the stored data does not match its declared kind, the value is saved as 0 or
            // empty instead of failing.
            case RegistryValueKind.DWord: v.Num = raw is int i ? i : 0; break;
            case RegistryValueKind.QWord: v.Num = raw is long l ? l : 0; break;
            // Every other kind is kept as Base64 bytes and labelled either Binary or None.
            default: v.B64 = raw is byte[] b ? Convert.ToBase64String(b) : ""; v.Kind = kind == RegistryValueKind.Binary ? "Binary" : "None"; break;
        }
        return v;
    }

    /// <summary>
    /// Reverses CaptureValue by switching on the Kind string. Any unnamed kind, including "None",
    /// is written back as raw bytes of type None. Num holds both widths, so a DWord is narrowed
    /// with a cast.
    /// </summary>
    private static void WriteValue(RegistryKey k, RegVal v)
    {
        switch (v.Kind)
        {
            case "String": k.SetValue(v.Name, v.Text ?? "", RegistryValueKind.String); return;
            case "ExpandString": k.SetValue(v.Name, v.Text ?? "", RegistryValueKind.ExpandString); return;
            case "MultiString": k.SetValue(v.Name, v.Multi ?? Array.Empty<string>(), RegistryValueKind.MultiString); return;
            case "DWord": k.SetValue(v.Name, (int)v.Num, RegistryValueKind.DWord); return;
            case "QWord": k.SetValue(v.Name, v.Num, RegistryValueKind.QWord); return;
            case "Binary": k.SetValue(v.Name, Convert.FromBase64String(v.B64 ?? ""), RegistryValueKind.Binary); return;
            default: k.SetValue(v.Name, Convert.FromBase64String(v.B64 ?? ""), RegistryValueKind.None); return;
        }
    }

    private static void Restore(RegistryKey parent, RegNode node, int depth = 0)
    {
        // Opens or creates node.Name under parent as writable, and writes its values before
        // recursing into subkeys. Existing values that are not in the snapshot are left alone.
        // Recursion uses the same 32-level cutoff as Capture.
        using var k = parent.CreateSubKey(node.Name, true);
        foreach (var v in node.Values) WriteValue(k, v);
        if (depth < 32) foreach (var sub in node.Keys) Restore(k, sub, depth + 1);
    }

    private static List<DeepUndo>? DeleteKey(DeepItem it, ICollection<string> own)
    {
        // Snapshots the whole key before deleting it, and returns null if the key is missing. The
        // owner set is joined with "|" into Name for Restore.
        using var root = Base(it.Root);
        using var sk = root.OpenSubKey(it.Path, false);
        if (sk == null) return null;
        var tree = Capture(sk, "");
        // Closes the read handle before DeleteSubKeyTree runs on the same path.
        sk.Dispose();
        // Passing false means a key that has vanished meanwhile does not throw.
        root.DeleteSubKeyTree(it.Path, false);
        return new List<DeepUndo> { new() { Kind = "Registry", Root = it.Root, Path = it.Path, Data = tree.ToJson(), Name = string.Join("|", own) } };
    }

    private static List<DeepUndo>? DeleteValue(DeepItem it)
    {
        using var root = Base(it.Root);
        using var k = root.OpenSubKey(it.Path, true);
        // The value name is matched case-insensitively. A missing key or value returns null.
        if (k == null || !k.GetValueNames().Contains(it.Value, StringComparer.OrdinalIgnoreCase)) return null;
        var v = CaptureValue(k, it.Value);
        k.DeleteValue(it.Value, false);
        return new List<DeepUndo> { new() { Kind = "RegValue", Root = it.Root, Path = it.Path, Value = it.Value, Data = JsonSerializer.Serialize(v) } };
    }

    private static List<DeepUndo>? DeleteService(DeepItem it)
    {
        // Returns null if the service has no Services subkey.
        using var root = Base("HKLM64");
        using var sk = root.OpenSubKey(ServicesKey + "\\" + it.Name, false);
        if (sk == null) return null;
        // Khớp lại lần cuối ngay lúc xoá: chỉ xoá dịch vụ còn trỏ vào đúng tệp đã thấy lúc quét. Đổi rồi thì không xoá.
        var image = DeepMatch.ImageOf(Environment.ExpandEnvironmentVariables(sk.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? ""), Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd('\\');
        if (!string.Equals(image, (it.Target ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(L("dịch vụ đã đổi từ lúc quét, không xoá", "the service changed since the scan, not deleted"));
        // The snapshot is taken before any change, so the undo record holds the service
        // configuration as it was.
        var tree = Capture(sk, "");
        var u = new DeepUndo { Kind = "Service", Root = "HKLM64", Path = ServicesKey + "\\" + it.Name, Name = it.Name, Data = tree.ToJson() };
        // If the service manager or the service cannot be opened, the code throws with the Win32
        // error code. The item is then reported failed and the registry is untouched.
        var scm = OpenSCManagerW(null, null, 0x0001);
        if (scm != nint.Zero)
        {
            try
            {
                var svc = OpenServiceW(scm, it.Name, 0x10000 | 0x0020 | 0x0004);
                if (svc != nint.Zero)
                {
                    try
                    {
                        try
                        {
                            // If the reported state is not 1, a control is sent and the state is
                            // polled up to 40 times, 500 ms apart (about 20 seconds). Errors here
                            // are only logged, and deletion goes ahead.
                            if (QueryServiceStatus(svc, out var st) && st.dwCurrentState != 0x1)
                            {
                                ControlService(svc, 0x1, out _);
                                for (int i = 0; i < 40 && QueryServiceStatus(svc, out st) && st.dwCurrentState != 0x1; i++) System.Threading.Thread.Sleep(500);
                            }
                        }
                        catch (Exception ex) { Diag.Silent("DeepCleaner.StopService " + it.Name, ex); }
                        // Error 1072 from DeleteService is accepted; any other error throws with
                        // its code.
                        if (!DeleteService(svc) && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 1072) throw new InvalidOperationException("DeleteService " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                    finally { CloseServiceHandle(svc); }
                }
                else throw new InvalidOperationException("OpenService " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            finally { CloseServiceHandle(scm); }
        }
        else throw new InvalidOperationException("OpenSCManager " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        return new List<DeepUndo> { u };
    }

    // Dùng COM Schedule.Service qua dynamic, khỏi thêm thư viện chỉ vì chuyện này.
    private static dynamic Scheduler()
    {
        // A fresh scheduler connection is made on every call. If the ProgID is missing, the code
        // throws.
        var t = Type.GetTypeFromProgID("Schedule.Service", false) ?? throw new InvalidOperationException("Schedule.Service");
        dynamic svc = Activator.CreateInstance(t)!;
        svc.Connect();
        return svc;
    }

    private static (string folder, string name) SplitTask(string name)
    {
        // Adds a leading backslash and splits at the last backslash. "Vendor\Update" gives
        // ("\Vendor", "Update"), "Update" gives ("\", "Update"), and null gives ("\", "").
        var full = "\\" + (name ?? "").Trim().TrimStart('\\');
        var i = full.LastIndexOf('\\');
        return (i <= 0 ? "\\" : full[..i], full[(i + 1)..]);
    }

    private static List<DeepUndo>? DeleteTask(DeepItem it, string dir, int n)
    {
        // Giữ lại XML của tác vụ trước khi xoá để phục hồi được.
        string full = Path.Combine(Environment.SystemDirectory, "Tasks", it.Name.TrimStart('\\'));
        // If the task file under System32\Tasks is missing, the task is still deleted but no undo
        // record is returned.
        var xml = File.Exists(full) ? File.ReadAllText(full) : "";
        var (folder, name) = SplitTask(it.Name);
        dynamic svc = Scheduler();
        dynamic f = svc.GetFolder(folder);
        f.DeleteTask(name, 0);
        return xml.Length == 0 ? null : new List<DeepUndo> { new() { Kind = "Task", Name = it.Name, Data = xml } };
    }

    private static void RestoreTask(DeepUndo u)
    {
        // Re-registers the saved XML in its original folder. If GetFolder throws, the folder is
        // created from the root first.
        var (folder, name) = SplitTask(u.Name);
        dynamic svc = Scheduler();
        dynamic root = svc.GetFolder("\\");
        dynamic f;
        try { f = svc.GetFolder(folder); }
        catch (Exception) { f = root.CreateFolder(folder, Type.Missing); }  // thư mục tác vụ vẫn thường tồn tại, tạo lại phòng khi ai đó đã xoá cả thư mục
        int login = 3; // InteractiveToken
        string? user = null;
        try
        {
            // Logon type and user come from the first LogonType and UserId elements, whatever
            // their namespace. An unknown or absent LogonType becomes 5 if the user starts with
            // "S-1-5-", and 3 otherwise. Unparsable XML keeps 3 with no user.
            var x = System.Xml.Linq.XDocument.Parse(u.Data);
            var lt = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "LogonType")?.Value ?? "";
            user = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "UserId")?.Value;
            login = lt switch
            {
                "Password" => 1, "S4U" => 2, "InteractiveToken" => 3, "Group" => 4, "ServiceAccount" => 5, "InteractiveTokenOrPassword" => 6,
                _ => (user != null && user.StartsWith("S-1-5-", StringComparison.Ordinal)) ? 5 : 3
            };
        }
        catch (Exception) { }
        // An empty or missing user is passed as Type.Missing, which omits that argument.
        f.RegisterTask(name, u.Data, 6, string.IsNullOrEmpty(user) ? Type.Missing : (object)user, Type.Missing, login, Type.Missing);
    }

    private static List<DeepUndo>? DeleteFirewall(DeepItem it)
    {
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false) ?? throw new InvalidOperationException("HNetCfg.FwPolicy2"))!;
        var props = new List<Dictionary<string, object?>>();
        bool other = false;
        var want = Environment.ExpandEnvironmentVariables(it.Target ?? "");
        // Keeps every rule with exactly this name whose expanded ApplicationName equals the
        // expanded Target, compared case-insensitively. A same-named rule for any other
        // application sets other.
        foreach (var r in policy.Rules)
        {
            if (!string.Equals(r.Name as string ?? "", it.Name, StringComparison.Ordinal)) continue;
            if (!string.Equals(Environment.ExpandEnvironmentVariables(r.ApplicationName as string ?? ""), want, StringComparison.OrdinalIgnoreCase)) { other = true; continue; }
            var d = new Dictionary<string, object?>();
            foreach (var p in FwProps)
            {
                // Each property read is guarded separately, so a property that cannot be read is
                // skipped. Values that are not string, int or bool are stored as their ToString
                // text.
                try { var v = r.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty, null, r, null); if (v != null) d[p] = v is string or int or bool ? v : v.ToString(); } catch (Exception) { }
            }
            props.Add(d);
        }
        // Returns null if no rule matches.
        if (props.Count == 0) return null;
        // Removal below is by name only, so if another program owns a same-named rule, nothing is
        // removed.
        if (other) throw new InvalidOperationException(L("có quy tắc cùng tên của chương trình khác, không xoá", "another program has a rule with the same name, not deleted"));
        // Remove is called once per collected rule, so N matching rules take N calls.
        foreach (var d in props) policy.Rules.Remove(it.Name);
        return props.Select(d => new DeepUndo { Kind = "Firewall", Name = it.Name, Data = JsonSerializer.Serialize(d) }).ToList();
    }

    /// <summary>
    /// Property names read late-bound when backing up a rule.
    /// </summary>
    private static readonly string[] FwProps = { "Name", "Description", "ApplicationName", "serviceName", "Protocol", "LocalPorts", "RemotePorts", "LocalAddresses", "RemoteAddresses", "Direction", "Action", "Enabled", "Profiles", "Grouping", "InterfaceTypes", "EdgeTraversal" };

    private static void RestoreFirewall(DeepUndo u)
    {
        // Builds a new rule from the saved properties. JSON numbers become int, true/false become
        // bool, and everything else becomes a string. Set failures are logged and skipped, and
        // Enabled is set last in this list.
        var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(u.Data)!;
        dynamic r = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
        foreach (var p in new[] { "Name", "Description", "ApplicationName", "serviceName", "Protocol", "LocalPorts", "RemotePorts", "LocalAddresses", "RemoteAddresses", "Direction", "Action", "Grouping", "Profiles", "InterfaceTypes", "EdgeTraversal", "Enabled" })
        {
            if (!d.TryGetValue(p, out var el)) continue;
            object? v = el.ValueKind == JsonValueKind.Number ? el.GetInt32() : el.ValueKind == JsonValueKind.True ? true : el.ValueKind == JsonValueKind.False ? false : el.GetString();
            try { r.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty, null, r, new[] { v }); } catch (Exception ex) { Diag.Silent("DeepCleaner.FwProp " + p, ex); }
        }
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        policy.Rules.Add(r);
    }

    private static List<DeepUndo>? MoveAway(DeepItem it, string dir, int n, ref bool reboot)
    {
        // Handles Folder items and every kind routed to the default branch. A missing path returns
        // null. A folder that is a reparse point is refused.
        var path = it.Path.TrimEnd('\\');
        bool isDir = it.Kind == DeepKind.Folder;
        if (isDir ? !Directory.Exists(path) : !File.Exists(path)) return null;
        if (isDir && (new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException(L("là liên kết thư mục, không xoá", "is a folder link, not deleted"));
        var drive = Path.GetPathRoot(path);
        // Chung ổ thì chuyển thẳng vào thư mục sao lưu, khỏi phải chép.
        if (string.Equals(drive, Path.GetPathRoot(dir), StringComparison.OrdinalIgnoreCase))
        {
            // Each item goes into files\n\<name>. For example, item 3, "C:\Tools\App", becomes
            // "<dir>\files\3\App". The undo record keeps both paths.
            var dest = Path.Combine(dir, "files", n.ToString(), Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            try
            {
                if (isDir) Directory.Move(path, dest);
                else File.Move(path, dest);
                return new List<DeepUndo> { new() { Kind = isDir ? "Folder" : "File", Original = path, Backup = dest } };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Diag.Silent("DeepCleaner.Move " + path, ex); }
        }
        // Khác ổ hoặc chuyển không được thì gửi vào Thùng rác.
        try
        {
            // A recycle failure is only logged. The existence check below decides what happens
            // next.
            if (isDir) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
            else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
        }
        catch (Exception ex) { Diag.Silent("DeepCleaner.Recycle " + path, ex); }
        if (isDir ? Directory.Exists(path) : File.Exists(path))
        {
            // Còn đó nghĩa là đang bị khoá, hẹn xoá lúc khởi động lại.
            bool ok = false;
            // For a folder, every file is registered with MoveFileEx with no new name, then every
            // subfolder longest path first (children before parents), then the folder itself. One
            // success is enough to set ok.
            try { if (isDir) { foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) ok |= MoveFileEx(f, null, 0x4); foreach (var d in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length).Append(path)) ok |= MoveFileEx(d, null, 0x4); } else ok = MoveFileEx(path, null, 0x4); }
            catch (Exception ex) { Diag.Silent("DeepCleaner.OnReboot " + path, ex); }
            // If nothing could be registered, the item fails.
            if (!ok) throw new IOException(L("đang được dùng, chưa xoá được", "in use, not deleted"));
            reboot = true;
        }
        // Recycled or scheduled entries have Recycled set and no Backup path. Restore only counts
        // them as moved.
        return new List<DeepUndo> { new() { Kind = isDir ? "Folder" : "File", Original = path, Recycled = true } };
    }

    // =================== PHỤC HỒI ===================

    public static (int ok, int fail, int moved) Restore(string dir)
    {
        int ok = 0, fail = 0, moved = 0;
        // A folder outside the trusted Uninstall store counts as one failure, and its manifest is
        // not read.
        if (!AdminBackupStore.IsTrustedChild("Uninstall", dir)) { Diag.Log("Uninstall", "Warn", "deep undo: bo qua thu muc sao luu khong an toan " + dir); return (0, 1, 0); }
        List<DeepUndo> undo;
        // An unreadable manifest also counts as one failure.
        try { undo = JsonSerializer.Deserialize<List<DeepUndo>>(File.ReadAllText(Path.Combine(dir, Manifest))) ?? new(); }
        catch (Exception ex) { Diag.Log("Uninstall", "Warn", "deep undo read", ex); return (0, 1, 0); }
        var env = DeepSystem.Env();
        // Reference equality lets identical-looking records be tracked one by one.
        var done = new HashSet<DeepUndo>(ReferenceEqualityComparer.Instance);
        foreach (var u in undo.AsEnumerable().Reverse())
        {
            try
            {
                switch (u.Kind)
                {
                    case "Folder":
                    case "File":
                        // Recycled items cannot be brought back here. They are counted in moved,
                        // not ok, and never enter done.
                        if (u.Recycled) { moved++; continue; }
                        // Chỉ lấy lại từ bản sao nằm trong chính thư mục sao lưu này, không theo đường dẫn ra ngoài.
                        if (!LeftoverRules.Inside(u.Backup, dir)) throw new InvalidOperationException("backup path");
                        // An existing target is never overwritten: this counts as a failure and
                        // the backup copy stays.
                        if (u.Kind == "Folder" ? System.IO.Directory.Exists(u.Original) : System.IO.File.Exists(u.Original)) throw new IOException("exists");
                        // The guard checks run again against the current environment before
                        // anything is written.
                        if (u.Kind == "Folder" ? !DeepGuard.FolderAllowed(u.Original, env, true) : !DeepGuard.FileAllowed(u.Original, env)) throw new InvalidOperationException("blocked");
                        Directory.CreateDirectory(Path.GetDirectoryName(u.Original)!);
                        if (u.Kind == "Folder") Directory.Move(u.Backup, u.Original); else File.Move(u.Backup, u.Original);
                        break;
                    case "Registry":
                    {
                        // Recovers the owner set that DeleteKey joined with "|".
                        var own = (u.Name ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
                        if (!DeepGuard.RegKeyAllowed(u.Root, u.Path, own)) throw new InvalidOperationException("blocked");
                        WriteNode(u.Root, u.Path, RegNode.FromJson(u.Data));
                        break;
                    }
                    case "Service":
                    {
                        if (!DeepGuard.RegKeyAllowed("HKLM64", u.Path, new[] { u.Name })) throw new InvalidOperationException("blocked");
                        WriteNode("HKLM64", u.Path, RegNode.FromJson(u.Data));
                        break;
                    }
                    case "RegValue":
                    {
                        if (!DeepGuard.RegValueAllowed(u.Root, u.Path, u.Value)) throw new InvalidOperationException("blocked");
                        using var root = Base(u.Root);
                        using var k = root.CreateSubKey(u.Path, true);
                        WriteValue(k, JsonSerializer.Deserialize<RegVal>(u.Data)!);
                        break;
                    }
                    case "Task": RestoreTask(u); break;
                    case "Firewall": RestoreFirewall(u); break;
                    // Unknown kinds are skipped without being counted and never enter done.
                    default: continue;
                }
                ok++;
                done.Add(u);
            }
            catch (Exception ex) { fail++; Diag.Log("Uninstall", "Warn", "deep undo " + u.Kind + " " + (u.Original.Length > 0 ? u.Original : u.Path + u.Name), ex); }
        }
        // If everything succeeded, the folder is unregistered. Otherwise the manifest is rewritten
        // without the records in done, so a later restore retries only the rest.
        if (fail == 0) UninstallUndoStore.Remove(dir);
        else Save(dir, undo.Where(x => !done.Contains(x)).ToList());
        return (ok, fail, moved);
    }

    /// <summary>
    /// Splits the path at its last backslash, opens or creates the parent, renames the node to the
    /// last segment, then restores it. For example, "SYSTEM\CurrentControlSet\Services\Foo" gives
    /// parent "...\Services" and node "Foo". A null snapshot throws.
    /// </summary>
    private static void WriteNode(string root, string path, RegNode? node)
    {
        if (node == null) throw new InvalidOperationException("backup");
        using var key = Base(root);
        int cut = path.LastIndexOf('\\');
        using var parent = key.CreateSubKey(path[..cut], true);
        node.Name = path[(cut + 1)..];
        Restore(parent, node);
    }
}
