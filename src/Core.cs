/*
 * Inspects one Windows PC for the ways its built-in antivirus can be switched off, and repairs the
 * ones it can. Scan runs a fixed list of checks. Each check reads the registry, the machine policy
 * file, service states, scheduled tasks or the antivirus WMI classes, and returns an Item with a
 * status, a detail text and, when it can repair, a Fix delegate. FixAll rescans and runs the Fix
 * of every Bad item, at most twice, then scans a final time. Fixes write their progress through a
 * log callback and set the shared NeedReboot flag, which FixAll may clear at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

public static class Core
{
    /// <summary>
    /// Every machine-wide registry read and write in this class goes through this root, so each
    /// path constant below is relative to it.
    /// </summary>
    static readonly RegistryKey LM = Registry.LocalMachine;
    static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    static readonly string Sys = Environment.SystemDirectory;
    static readonly string PF = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    const string SVC = @"SYSTEM\CurrentControlSet\Services\";
    const string WD = @"SOFTWARE\Microsoft\Windows Defender";
    const string RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    const string APPROVED = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string IFEO = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    const string DISALLOW = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    /// <summary>
    /// ChkPolicy walks each of these roots and all of their subkeys, and BadPolicy judges every
    /// integer value it finds.
    /// </summary>
    static readonly string[] PolRoots = {
        @"SOFTWARE\Policies\Microsoft\Windows Defender",
        @"SOFTWARE\Policies\Microsoft\Microsoft Antimalware",
        @"SOFTWARE\Policies\Microsoft\Windows Defender Security Center",
        @"SOFTWARE\Policies\Microsoft\Windows Advanced Threat Protection",
    };
    /// <summary>
    /// ChkBlock checks each name in both the Debugger redirections and the DisallowRun lists, and
    /// compares it case-insensitively against DisallowRun values.
    /// </summary>
    static readonly string[] Exes = {
        "MsMpEng.exe", "MpCmdRun.exe", "NisSrv.exe", "MsMpEngCP.exe", "MpDefenderCoreService.exe",
        "SecurityHealthService.exe", "SecurityHealthSystray.exe", "SecurityHealthHost.exe",
        "SecHealthUI.exe", "MSASCui.exe", "MSASCuiL.exe",
    };

    /// <summary>
    /// The property is re-evaluated on every access, so the scan and the fix both read the same
    /// file under the system directory.
    /// </summary>
    static string PolFile { get { return Path.Combine(Sys, @"GroupPolicy\Machine\Registry.pol"); } }
    /// <summary>
    /// Fix actions set this flag. FixAll resets it before repairing and may clear it again after
    /// the final scan.
    /// </summary>
    public static bool NeedReboot;

    // 是非常明確的「把 Defender 關掉」設定才算。各自照原廠語意，不只認值為 1
    public static bool BadPolicy(string key, string name, int v)
    {
        // The key and name are lowercased, so the match ignores case. Any key outside the policies
        // prefix returns false at once. Example: key "SOFTWARE\Policies\Microsoft\Windows
        // Defender\Spynet" with SpynetReporting = 0 returns true, while the same value at 2
        // returns false.
        var k = key.ToLowerInvariant();
        var n = name.ToLowerInvariant();
        const string pre = @"software\policies\microsoft\";
        if (!k.StartsWith(pre)) return false;
        k = k.Substring(pre.Length);

        if (k == "windows defender" || k == "microsoft antimalware")
            return v != 0 && (n == "disableantispyware" || n == "disableantivirus"
                || n == "disableroutinelytakingaction" || n == "passivemode");

        // In this subkey any value whose name starts with "disable" counts when it is nonzero, not
        // only a fixed list of names.
        if (k == @"windows defender\real-time protection" || k == @"microsoft antimalware\real-time protection")
            return v != 0 && n.StartsWith("disable");

        if (k == @"windows defender\spynet" || k == @"microsoft antimalware\spynet")
            return (n == "spynetreporting" && v == 0) || (n == "disableblockatfirstseen" && v != 0);

        if (k == @"windows defender\ux configuration")
            return v != 0 && (n == "uilockdown" || n == "notification_suppress");

        // The Security Center root key itself, which has no trailing subkey, fails this prefix
        // test and falls through to the last line, which returns false for it.
        if (k == @"windows defender security center\systray") return n == "hidesystray" && v != 0;
        if (k.StartsWith(@"windows defender security center\")) return v != 0 && (n == "uilockdown" || n == "disablenotifications");

        return k == "windows advanced threat protection" && (n == "forcedefenderpassivemode" && v != 0);
    }

    // ---------- 路徑與安全 ----------
    // 登錄檔裡的執行檔路徑會帶引數；清掉前綴、引號與引數
    public static string ImageFile(string img)
    {
        // Unquoted paths are cut just after the first ".exe", so arguments are dropped. Example:
        // "%ProgramFiles%\Windows Defender\MsMpEng.exe -x" expands and then ends at MsMpEng.exe. A
        // path with no ".exe", such as a driver's .sys, is kept whole.
        if (string.IsNullOrEmpty(img)) return "";
        var p = Environment.ExpandEnvironmentVariables(img.Trim());
        if (p.StartsWith("\""))
        {
            var e = p.IndexOf('"', 1);
            // With no closing quote, the surrounding quotes are only trimmed and the rest of the
            // text is kept.
            p = e > 0 ? p.Substring(1, e - 1) : p.Trim('"');
        }
        else
        {
            var i = p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (i > 0) p = p.Substring(0, i + 4);
        }
        if (p.StartsWith(@"\??\")) p = p.Substring(4);
        // Substring(12) drops exactly the "\SystemRoot\" prefix. For example,
        // "\SystemRoot\system32\drivers\x.sys" becomes the Windows folder plus
        // "system32\drivers\x.sys".
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(Win, p.Substring(12));
        else if (p.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(Win, p);
        return p;
    }

    public static bool AvActive(uint state)
    {
        // Only the 0xF000 bits are compared. For example, 0x61100 masked gives 0x1000 and returns
        // true, while 0x60100 masked gives 0 and returns false.
        return (state & 0xF000) == 0x1000;
    }

    public static bool WideExclusion(string e)
    {
        // Trailing backslashes are trimmed and the text lowercased, so "C:\Windows\" matches
        // "c:\windows". A narrower path such as "c:\windows\temp" is not flagged.
        var p = e.Trim().TrimEnd('\\').ToLowerInvariant();
        if (p.Length == 0) return false;
        if (p.Length == 2 && p[1] == ':') return true;  // 整顆碟
        return p == "*" || p == @"c:\*" || p == @"c:\users" || p == @"c:\windows"
            || p == @"c:\programdata" || p == @"c:\windows\system32" || p == @"c:\program files";
    }

    /// <summary>
    /// A missing value, or text that is not an integer, becomes 0, and callers treat 0 as "not
    /// set".
    /// </summary>
    static int ToInt(object o)
    {
        if (o is int) return (int)o;
        int v;
        if (o == null || !int.TryParse(o.ToString(), out v)) return 0;
        return v;
    }

    // ---------- 執行 ----------
    public static int Run(string exe, string args, int timeoutMs, out string output)
    {
        // Both output streams are redirected so they can be read together into a single text for
        // the log.
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var sb = new StringBuilder();
        using (var p = new Process())
        {
            p.StartInfo = psi;
            // Each stream raises its events on its own thread, so the buffer is locked for every
            // append and for the final read.
            DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.OutputDataReceived += h; p.ErrorDataReceived += h;
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // On timeout the process is killed if possible and -999 is returned. ChkSig relies on
            // that value to skip its retry.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } output = "逾時"; return -999; }
            // Only the parameterless wait also waits for the asynchronous readers to deliver their
            // last lines, so it runs before the buffer is read.
            p.WaitForExit();
            lock (sb) output = sb.ToString();
            return p.ExitCode;
        }
    }

    static List<ManagementBaseObject> Wmi(string ns, string cls)
    {
        // Each query is limited to 20 seconds. ToList reads every result before the searcher is
        // disposed.
        var eo = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(20), ReturnImmediately = true };
        using (var s = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery("SELECT * FROM " + cls), eo))
            return s.Get().Cast<ManagementBaseObject>().ToList();
    }
    /// <summary>
    /// Reading a property the object lacks throws, so any failure here becomes null.
    /// </summary>
    static object P(ManagementBaseObject o, string n) { try { return o[n]; } catch { return null; } }
    /// <summary>
    /// Returns true only for a real boolean true, so a missing or non-boolean property counts as
    /// off.
    /// </summary>
    static bool True(ManagementBaseObject o, string n) { var v = P(o, n); return v is bool && (bool)v; }
    static ManagementBaseObject First(string cls)
    {
        // Any WMI failure returns null. The callers report that as "Defender is not responding".
        try { return Wmi(@"\\.\root\Microsoft\Windows\Defender", cls).FirstOrDefault(); }
        catch { return null; }
    }

    public static string MpCmdRun()
    {
        // MpCmdRun.exe is looked for next to the WinDefend service image first. If the directory
        // can't be worked out, the catch falls through to the Program Files location.
        var img = ImageFile(Reg.Get(LM, SVC + "WinDefend", "ImagePath") as string);
        try { var d = Path.Combine(Path.GetDirectoryName(img), "MpCmdRun.exe"); if (File.Exists(d)) return d; }
        catch { }
        var fb = Path.Combine(PF, @"Windows Defender\MpCmdRun.exe");
        return File.Exists(fb) ? fb : null;
    }

    static bool Running(string svc)
    {
        // A missing service, or any failure while querying it, reads as not running.
        try { using (var c = new ServiceController(svc)) return c.Status == ServiceControllerStatus.Running; }
        catch { return false; }
    }

    static string Tray()
    {
        // The System32 tray program is preferred. ChkTray uses the result to decide which Run
        // value to rewrite.
        var p = Path.Combine(Sys, "SecurityHealthSystray.exe");
        if (File.Exists(p)) return p;
        p = Path.Combine(PF, @"Windows Defender\MSASCuiL.exe");
        return File.Exists(p) ? p : null;
    }

    static IEnumerable<string> UserHives()
    {
        // Only loaded account hives whose names start with S-1-5-21- are returned, and their
        // "_Classes" companion hives are left out. Key names compare without case, as the
        // registry does.
        return Registry.Users.GetSubKeyNames().Where(n => n.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) && !n.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase));
    }

    // ---------- 檢查 ----------
    static Item Make(string name, Status st, string detail) { return new Item { Name = name, State = st, Detail = detail }; }

    static Action<Action<string>> Multi(List<Action<Action<string>>> acts)
    {
        // Returning null leaves Item.Fix empty, so FixAll skips items that have nothing to repair.
        if (acts.Count == 0) return null;
        // Each action runs in its own try block, so one failed registry change is logged and the
        // remaining actions still run.
        return log => { foreach (var a in acts) { try { a(log); } catch (Exception ex) { log("  ✗ 失敗：" + ex.Message); } } };
    }

    public static List<Item> Scan()
    {
        var list = new List<Item>();
        // The order of this array fixes the order of the result list and so the order in which
        // FixAll runs the fixes.
        foreach (Func<Item> f in new Func<Item>[] {
            ChkFiles, ChkOtherAv, ChkPolicy, ChkPolFile, ChkSwitch, ChkBlock, ChkServices,
            ChkTasks, ChkTray, ChkApp, ChkRun, ChkRealtime, ChkSig, ChkExcl })
        {
            // A check that throws still yields an item. It is a warning named after the check
            // method and has no Fix.
            try { list.Add(f()); }
            catch (Exception ex) { list.Add(Make(f.Method.Name, Status.Warn, "檢查時出錯：" + ex.Message)); }
        }
        return list;
    }

    static Item ChkFiles()
    {
        var miss = new List<string>();
        var img = ImageFile(Reg.Get(LM, SVC + "WinDefend", "ImagePath") as string);
        var fallback = Path.Combine(PF, @"Windows Defender\MsMpEng.exe");
        if (!Reg.Exists(LM, SVC + "WinDefend")) miss.Add("WinDefend 服務被移除");
        // The engine counts as missing only when the configured image, the running service and the
        // Program Files copy are all absent.
        if (!File.Exists(img) && !Running("WinDefend") && !File.Exists(fallback)) miss.Add("MsMpEng.exe 不見");
        foreach (var s in new[] { "wscsvc", "SecurityHealthService", "WdFilter", "WdNisSvc" })
            if (!Reg.Exists(LM, SVC + s)) miss.Add(s + " 服務被移除");
        if (Tray() == null) miss.Add("右下角圖示程式不見");
        // Missing pieces make this check Bad without a Fix, so FixAll leaves it alone.
        if (miss.Count > 0)
            return Make("系統檔案完整", Status.Bad, string.Join("、", miss) + " → 要按「修復系統檔」，修不回來就得就地升級");
        // Reaching this point means nothing was added to the missing list. If the configured image
        // is absent and the service is down, the Program Files copy must therefore exist.
        if (!File.Exists(img) && !Running("WinDefend"))
        {
            var item = Make("系統檔案完整", Status.Bad, "防毒服務指向不存在的檔案，可改回系統內建版");
            // ImagePath is rewritten as a quoted, expandable path to the Program Files engine, and
            // a restart is flagged.
            item.Fix = Multi(new List<Action<Action<string>>> {
                log => { Reg.Set(LM, SVC + "WinDefend", "ImagePath", "\"" + fallback + "\"", RegistryValueKind.ExpandString, log); NeedReboot = true; } });
            return item;
        }
        return Make("系統檔案完整", Status.Ok, "Defender 主程式與服務都在");
    }

    static Item ChkOtherAv()
    {
        var live = new List<string>();
        var gone = new List<string>();
        try
        {
            foreach (var o in Wmi(@"\\.\root\SecurityCenter2", "AntiVirusProduct"))
            {
                // A product with no display name is listed with empty text instead of causing an
                // error.
                var n = P(o, "displayName") as string ?? "";
                var g = (P(o, "instanceGuid") as string ?? "").ToUpperInvariant();
                if (g == "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}") continue;  // 這是 Defender 自己
                var exe = ImageFile(P(o, "pathToSignedProductExe") as string);
                // Only a drive-letter path, such as "C:\...", can be tested for existence. Any
                // other form goes on to the productState test.
                bool hasPath = exe.Length > 3 && exe[1] == ':';
                if (hasPath && !File.Exists(exe)) gone.Add(n);  // 只有有路徑時才判得出來
                else if (AvActive(Convert.ToUInt32(P(o, "productState")))) live.Add(n);
                else gone.Add(n + "（未啟用或過期）");
            }
        }
        catch { return Make("其他防毒軟體", Status.Warn, "安全中心沒有回應（服務修好、重開機後再檢查一次）"); }
        // A product that is still active outranks leftover entries, and both cases are only
        // warnings with no Fix.
        if (live.Count > 0)
            return Make("其他防毒軟體", Status.Warn, "有「" + string.Join("、", live) + "」正在保護，微軟防毒會自動讓位；要用微軟的請先解除安裝它");
        if (gone.Count > 0)
            return Make("其他防毒軟體", Status.Warn, "有殘留登記：" + string.Join("、", gone) + " → 可能卡住微軟防毒，請用該廠商的移除工具清掉");
        return Make("其他防毒軟體", Status.Ok, "沒有其他防毒在搶");
    }

    // ---------- policy 遞迴走 ----------
    static void WalkPolicy(RegistryKey root, string path, List<Action<Action<string>>> acts, List<string> names)
    {
        // A key this process is not allowed to read is skipped silently together with its whole
        // subtree.
        RegistryKey k;
        try { k = root.OpenSubKey(path); } catch (System.Security.SecurityException) { return; }
        using (k)
        {
            if (k == null) return;
            foreach (var n in k.GetValueNames())
            {
                var v = k.GetValue(n);
                // Only integer values are judged. Each one found adds its name to the report and a
                // delete action that captures its own root, path and name and sets NeedReboot.
                if (v is int && BadPolicy(path, n, (int)v)) { names.Add(n); acts.Add(log => { Reg.Del(root, path, n, log); NeedReboot = true; }); }
            }
            // The walk recurses into every subkey, so the path passed to BadPolicy is always the
            // full path below the machine root.
            foreach (var s in k.GetSubKeyNames()) WalkPolicy(root, path + "\\" + s, acts, names);
        }
    }

    static Item ChkPolicy()
    {
        var acts = new List<Action<Action<string>>>();
        var names = new List<string>();
        foreach (var r in PolRoots) WalkPolicy(LM, r, acts, names);
        // HideSCAHealth is checked in the machine Explorer policy key and in the same key of every
        // loaded account hive.
        foreach (var kv in new[] { new KeyValuePair<RegistryKey, string>(LM, DISALLOW) }.Concat(
            UserHives().Select(sid => new KeyValuePair<RegistryKey, string>(Registry.Users, sid + @"\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer"))))
        {
            // Any nonzero value is flagged. Deleting it does not set NeedReboot, unlike the
            // Defender policy deletions.
            if (ToInt(Reg.Get(kv.Key, kv.Value, "HideSCAHealth")) != 0)
            {
                names.Add("HideSCAHealth");
                acts.Add(log => Reg.Del(kv.Key, kv.Value, "HideSCAHealth", log));
            }
        }
        var item = names.Count == 0
            ? Make("群組原則停用", Status.Ok, "沒有被原則關閉")
            : Make("群組原則停用", Status.Bad, "被原則關閉：" + string.Join("、", names));
        // Fix stays null when nothing was found, because Multi returns null for an empty list.
        item.Fix = Multi(acts);
        return item;
    }

    static Item ChkPolFile()
    {
        // With no policy file present, there is nothing that could reapply the settings.
        if (!File.Exists(PolFile)) return Make("群組原則檔", Status.Ok, "沒有本機群組原則");
        var found = new List<string>();
        // A null result from Filter means the file was not understood, so it is reported but never
        // rewritten.
        if (PolicyFileReader.Filter(File.ReadAllBytes(PolFile), BadPolicy, found) == null)
            return Make("群組原則檔", Status.Warn, "格式不認得，不動它");
        if (found.Count == 0) return Make("群組原則檔", Status.Ok, "沒有關閉 Defender 的設定");
        var item = Make("群組原則檔", Status.Bad, "內含 " + found.Count + " 項關閉設定，不拿掉之後會再被套回去");
        item.Fix = log =>
            {
                var names = new List<string>();
                // The file is read again when the fix runs, not reused from the scan, so the bytes
                // written are built from its current content.
                var cur = File.ReadAllBytes(PolFile);
                var cleaned = PolicyFileReader.Filter(cur, BadPolicy, names);
                // If nothing is left to remove, the fix returns without making a backup or writing
                // the file.
                if (cleaned == null || names.Count == 0) return;
                // The backup is named after the local time to the second and is copied before the
                // file is overwritten.
                var bak = PolFile + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Copy(PolFile, bak);
                File.WriteAllBytes(PolFile, cleaned);
                log("  已從群組原則檔移除：" + string.Join("、", names) + "（原檔備份 " + bak + "）");
            };
        return item;
    }

    static Item ChkSwitch()
    {
        var acts = new List<Action<Action<string>>>();
        var names = new List<string>();
        foreach (var n in new[] { "DisableAntiSpyware", "DisableAntiVirus", "PassiveMode" })
        {
            // A missing value reads as 0 through ToInt, so only values explicitly set to nonzero
            // are reported.
            if (ToInt(Reg.Get(LM, WD, n)) != 0)
            {
                names.Add(n);
                // The switch is set to 0 instead of being deleted, and a restart is flagged.
                acts.Add(log => { Reg.Set(LM, WD, n, 0, RegistryValueKind.DWord, log); NeedReboot = true; });
            }
        }
        var item = names.Count == 0
            ? Make("防毒總開關", Status.Ok, "沒有被關閉")
            : Make("防毒總開關", Status.Bad, "被關閉：" + string.Join("、", names));
        item.Fix = Multi(acts);
        return item;
    }

    static Item ChkBlock()
    {
        var acts = new List<Action<Action<string>>>();
        var names = new List<string>();
        // The Image File Execution Options key is checked both in its native view and under
        // WOW6432Node.
        foreach (var view in new[] { IFEO, IFEO.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\") })
            foreach (var e in Exes)
            {
                var key = view + "\\" + e;
                // Any Debugger value counts, whatever it points to. Each hit adds its own delete
                // action even when the program name is already listed.
                if (Reg.Get(LM, key, "Debugger") != null)
                {
                    if (!names.Contains(e)) names.Add(e);
                    acts.Add(log => Reg.Del(LM, key, "Debugger", log));
                }
            }
        // The DisallowRun list is read for the machine and for every loaded account hive. A key
        // that can't be opened is skipped.
        foreach (var kv in new[] { new KeyValuePair<RegistryKey, string>(LM, @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun") }
            .Concat(UserHives().Select(sid => new KeyValuePair<RegistryKey, string>(Registry.Users, sid + @"\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun"))))
        {
            RegistryKey k;
            try { k = kv.Key.OpenSubKey(kv.Value); } catch { continue; }
            if (k == null) continue;
            using (k)
                foreach (var n in k.GetValueNames())
                {
                    var v = k.GetValue(n) as string;
                    // A value is removed only when its text exactly matches one of the antivirus
                    // programs, ignoring case. Other blocked programs are left as they are.
                    if (v != null && Exes.Contains(v, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(v);
                        acts.Add(log => Reg.Del(kv.Key, kv.Value, n, log));
                    }
                }
        }
        var item = names.Count == 0
            ? Make("程式被封鎖", Status.Ok, "沒有被封鎖執行")
            : Make("程式被封鎖", Status.Bad, "被封鎖執行：" + string.Join("、", names) + "（常見於病毒或優化工具）");
        item.Fix = Multi(acts);
        return item;
    }

    static Item ChkServices()
    {
        // The targets follow the service Start convention, where 0 is boot, 2 is automatic and 3
        // is manual. Each one is written back only for a service found to be disabled.
        var want = new Dictionary<string, int> { { "WinDefend", 2 }, { "WdNisSvc", 3 }, { "WdNisDrv", 3 }, { "WdFilter", 0 }, { "WdBoot", 0 }, { "wscsvc", 2 }, { "SecurityHealthService", 3 }, { "MDCoreSvc", 2 } };
        var acts = new List<Action<Action<string>>>();
        var names = new List<string>();
        foreach (var kv in want)
        {
            // A missing Start value is never flagged, because the bad test requires a non-null
            // value.
            var cur = Reg.Get(LM, SVC + kv.Key, "Start");
            var v = ToInt(cur);
            // Start = 4 is bad for every service. Start = 3 is also bad for WinDefend and wscsvc.
            // For example, WdFilter at 4 is reset to 0 and wscsvc at 3 is reset to 2.
            bool bad = cur != null && (v == 4 || ((kv.Key == "WinDefend" || kv.Key == "wscsvc") && v == 3));
            if (bad)
            {
                names.Add(kv.Key);
                // The lambda captures this entry, so each action writes its own service's target
                // value and flags a restart.
                acts.Add(log => { Reg.Set(LM, SVC + kv.Key, "Start", kv.Value, RegistryValueKind.DWord, log); NeedReboot = true; });
            }
        }
        var item = names.Count == 0
            ? Make("服務啟動設定", Status.Ok, "都正常")
            : Make("服務啟動設定", Status.Bad, "被停用：" + string.Join("、", names));
        item.Fix = Multi(acts);
        return item;
    }

    static Item ChkTasks()
    {
        var acts = new List<Action<Action<string>>>();
        var names = new List<string>();
        int found = 0;
        foreach (var nm in new[] { "Windows Defender Cache Maintenance", "Windows Defender Cleanup", "Windows Defender Scheduled Scan", "Windows Defender Verification" })
        {
            var path = @"\Microsoft\Windows\Windows Defender\" + nm;
            var sch = Path.Combine(Sys, "schtasks.exe");
            string o;
            // A nonzero exit from schtasks means the task could not be read. It is skipped and
            // does not count as found.
            if (Core.Run(sch, "/query /tn \"" + path + "\" /xml", 15000, out o) != 0) continue;
            found++;
            // 只看 <Settings> 之後的 Enabled；篩掉觸發程式那端「已停用的觸發器」
            int s = o.IndexOf("<Settings>");
            // This is a plain text search of the task XML. It only looks for a disabled flag that
            // appears somewhere after the opening Settings tag.
            bool worker = s >= 0 && o.IndexOf("<Enabled>false</Enabled>", s, StringComparison.OrdinalIgnoreCase) >= 0;
            if (worker)
            {
                // The report uses the short task name, for example "Scheduled Scan".
                names.Add(nm.Replace("Windows Defender ", ""));
                // The task is re-enabled by its full path, and the result is logged with schtasks'
                // own output when it fails.
                acts.Add(log => { string x; int r = Core.Run(sch, "/change /tn \"" + path + "\" /enable", 15000, out x); log(r == 0 ? "  已啟用排程：" + nm : "  ✗ 排程啟用失敗：" + nm + " " + x.Trim()); });
            }
        }
        // When no task could be read at all, the result is a warning, not Bad, and there is no
        // Fix.
        if (found == 0) return Make("排程掃描", Status.Warn, "讀不到 Defender 排程（不影響即時保護）");
        var item = names.Count == 0
            ? Make("排程掃描", Status.Ok, "都啟用中")
            : Make("排程掃描", Status.Bad, "被停用：" + string.Join("、", names));
        item.Fix = Multi(acts);
        return item;
    }

    static Item ChkTray()
    {
        var acts = new List<Action<Action<string>>>();
        var probs = new List<string>();
        var tray = Tray();
        // A missing tray program ends the check at once, because none of the three repairs below
        // could work without it.
        if (tray == null) return Make("右下角圖示", Status.Bad, "圖示程式不見，要按「修復系統檔」");

        // 1) 開機啟動項
        var img = Reg.Get(LM, RUN, "SecurityHealth");
        // The Run value is judged by whether the file it names exists. A value present but
        // pointing to a missing file is also rewritten.
        if (img == null || !File.Exists(ImageFile(img.ToString())))
        {
            probs.Add("開機啟動項不見");
            // The value written matches whichever tray program Tray found, in expandable form.
            var isSys = tray.StartsWith(Sys, StringComparison.OrdinalIgnoreCase);
            var val = isSys ? @"%windir%\system32\SecurityHealthSystray.exe" : @"%ProgramFiles%\Windows Defender\MSASCuiL.exe";
            acts.Add(log => Reg.Set(LM, RUN, "SecurityHealth", val, RegistryValueKind.ExpandString, log));
        }
        // 2) StartupApproved 停用旗標
        foreach (var kv in new[] { new KeyValuePair<RegistryKey, string>(LM, APPROVED) }.Concat(UserHives()
            .Select(sid => new KeyValuePair<RegistryKey, string>(Registry.Users, sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"))))
        {
            // The machine StartupApproved key and each loaded account's key are checked
            // separately. Each one whose first byte has bit 0 set gets its own repair.
            var data = Reg.Get(kv.Key, kv.Value, "SecurityHealth") as byte[];
            if (data == null || data.Length == 0 || (data[0] & 1) == 0) continue;  // 長度為 0 時 data[0] 會丟例外
            probs.Add("開機啟動被停用");
            acts.Add(log =>
            {
                // The whole value is replaced with 12 bytes. Only the first byte is nonzero.
                var v = new byte[12]; v[0] = 0x02;  // 啟用
                Reg.Set(kv.Key, kv.Value, "SecurityHealth", v, RegistryValueKind.Binary, log);
            });
        }
        // 3) 行程在不在跑
        bool running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(tray)).Length > 0;
        // The process is looked up by the tray file's name without extension.
        if (!running)
        {
            probs.Add("圖示程式沒在跑");
            // The tray program is started by passing its quoted path to explorer.exe. Success is
            // logged without checking that it stayed running.
            acts.Add(log => { Process.Start(Path.Combine(Win, "explorer.exe"), "\"" + tray + "\""); log("  已重新啟動右下角圖示程式"); });
        }
        // Distinct collapses repeated text, for example when several hives report the same
        // disabled startup flag.
        var item = probs.Count == 0
            ? Make("右下角圖示", Status.Ok, "執行中（看不到就按右下角 ^ 展開，把它拖出來）")
            : Make("右下角圖示", Status.Bad, string.Join("、", probs.Distinct()));
        item.Fix = Multi(acts);
        return item;
    }

    static Item ChkApp()
    {
        // Only the current user's package repository is searched, for any package name containing
        // SecHealthUI.
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"))
            if (k != null && k.GetSubKeyNames().Any(n => n.IndexOf("SecHealthUI", StringComparison.OrdinalIgnoreCase) >= 0))
                return Make("Windows 安全性畫面", Status.Ok, "已安裝");
        // A Fix is offered only when this built-in manifest exists. Without it the item is a
        // warning with no Fix.
        var man = Path.Combine(Win, @"SystemApps\Microsoft.Windows.SecHealthUI_cw5n1h2txyewy\AppxManifest.xml");
        if (!File.Exists(man))
            return Make("Windows 安全性畫面", Status.Warn, "目前帳號沒有登記這個畫面，也找不到安裝來源 → 按「修復系統檔」");
        var item = Make("Windows 安全性畫面", Status.Bad, "目前帳號沒有登記這個畫面，可重新登記");
        item.Fix = log =>
        {
            string o;
            // PowerShell registers the app from its manifest. ErrorAction Stop makes a failure
            // give a nonzero exit code, and the wait is capped at two minutes.
            int r = Core.Run(Path.Combine(Sys, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -Command \"Add-AppxPackage -DisableDevelopmentMode -Register '" + man + "' -ErrorAction Stop\"", 120000, out o);
            log(r == 0 ? "  已重新登記 Windows 安全性畫面" : "  ✗ 登記失敗：" + o.Trim());
        };
        return item;
    }

    static Item ChkRun()
    {
        var down = new List<string>();
        foreach (var s in new[] { "WinDefend", "wscsvc" })
            if (!Running(s)) down.Add(s);
        if (down.Count == 0) return Make("服務執行中", Status.Ok, "防毒與安全中心都在跑");
        var item = Make("服務執行中", Status.Bad, "沒在跑：" + string.Join("、", down));
        // The list of stopped services is captured when the scan runs, and the Fix uses it to
        // decide whether to call MpCmdRun.
        item.Fix = log =>
        {
            var mp = MpCmdRun();
            // The -wdenable request is made only when WinDefend was down and MpCmdRun.exe was
            // found. Its exit code is only logged.
            if (mp != null && down.Contains("WinDefend"))
            {
                string o;
                int r = Core.Run(mp, "-wdenable", 60000, out o);   // 要求 Defender 自己用保護權限啟動
                log("  要求 Defender 重新啟用（MpCmdRun -wdenable）→ 代碼 " + r);
            }
            // Services are started in this order, and any that are already running are skipped.
            // SecurityHealthService is tried even though this check never tests it.
            foreach (var s in new[] { "wscsvc", "WinDefend", "SecurityHealthService" })
            {
                try
                {
                    using (var c = new ServiceController(s))
                    {
                        if (c.Status == ServiceControllerStatus.Running) continue;
                        // WaitForStatus throws once its 30-second limit passes, so a slow start is
                        // handled by the catch like a refused start.
                        c.Start(); c.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        log("  已啟動服務 " + s);
                    }
                }
                catch (Exception ex)
                {
                    if (s != "SecurityHealthService") NeedReboot = true;  // 它本來就隨需啟動，不影響結論
                    log("  服務 " + s + " 現在還不能啟動：" + (ex.InnerException ?? ex).Message);
                }
            }
        };
        return item;
    }

    static Item ChkRealtime()
    {
        var st = First("MSFT_MpComputerStatus");
        // When the status can't be read, the item is still Bad and gets FixPref, so the preference
        // writes are attempted anyway.
        if (st == null)
        {
            var none = Make("即時保護", Status.Bad, "Defender 沒有回應（服務起來後才讀得到）");
            none.Fix = FixPref;
            return none;
        }
        var have = new List<string>();
        if (!True(st, "AntivirusEnabled")) have.Add("防毒引擎");
        if (!True(st, "RealTimeProtectionEnabled")) have.Add("即時保護");
        if (!True(st, "BehaviorMonitorEnabled")) have.Add("行為監控");
        if (!True(st, "IoavProtectionEnabled")) have.Add("下載檔掃描");
        var pref = First("MSFT_MpPreference");
        // Cloud protection counts as off only when MAPSReporting is present and equal to 0. A
        // missing value is not flagged.
        if (pref != null && P(pref, "MAPSReporting") != null && Convert.ToInt32(P(pref, "MAPSReporting")) == 0) have.Add("雲端保護");
        if (pref != null && True(pref, "DisableScriptScanning")) have.Add("指令碼掃描");
        // Passive mode is detected as a case-insensitive substring of AMRunningMode, which is
        // treated as empty when it is absent.
        var am = P(st, "AMRunningMode") as string ?? "";
        if (am.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0) have.Add("目前是被動模式");
        // Tamper protection only changes the wording of the Ok text. It never makes the item Bad.
        if (have.Count == 0)
            return Make("即時保護", Status.Ok, "開啟中" + (True(st, "IsTamperProtected") ? "，竄改防護也開著" : "；竄改防護沒開，建議到 Windows 安全性手動打開"));
        var item = Make("即時保護", Status.Bad, "沒開：" + string.Join("、", have));
        item.Fix = FixPref;
        return item;
    }

    static void FixPref(Action<string> log)
    {
        SetPref("DisableRealtimeMonitoring", false, "即時保護", log);
        SetPref("DisableBehaviorMonitoring", false, "行為監控", log);
        SetPref("DisableIOAVProtection", false, "下載檔掃描", log);
        SetPref("DisableScriptScanning", false, "指令碼掃描", log);
        // MAPSReporting is read again at fix time and raised to 2 only if it is still 0.
        var pref = First("MSFT_MpPreference");
        if (pref != null && P(pref, "MAPSReporting") != null && Convert.ToInt32(P(pref, "MAPSReporting")) == 0)
            SetPref("MAPSReporting", (byte)2, "雲端保護", log);
    }

    static void SetPref(string name, object val, string label, Action<string> log)
    {
        try
        {
            // Each call invokes the static Set method with only this one parameter filled in.
            using (var cls = new ManagementClass(@"\\.\root\Microsoft\Windows\Defender", "MSFT_MpPreference", null))
            using (var inp = cls.GetMethodParameters("Set"))
            {
                // The value must match the parameter's WMI type, which is why FixPref passes a
                // byte for MAPSReporting and a bool for the others.
                inp[name] = val;
                using (var r = cls.InvokeMethod("Set", inp, new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(40) }))
                {
                    // A nonzero return is logged as eight hexadecimal digits, and that does not
                    // stop FixPref from trying the next setting.
                    var code = Convert.ToUInt32(r["ReturnValue"]);
                    log(code == 0 ? "  已開啟：" + label : "  ✗ " + label + " 開啟失敗，代碼 0x" + code.ToString("X8"));
                }
            }
        }
        catch (Exception ex) { log("  ✗ " + label + " 現在還不能設定：" + ex.Message.Trim()); }
    }

    static Item ChkSig()
    {
        var st = First("MSFT_MpComputerStatus");
        var v = st == null ? null : P(st, "AntivirusSignatureAge");
        if (v == null) return Make("病毒碼", Status.Warn, "讀不到（Defender 尚未運作）");
        // The value is an age in days. 0 means it was updated today, and 3 days or fewer is still
        // Ok.
        uint age = Convert.ToUInt32(v);
        if (age <= 3) return Make("病毒碼", Status.Ok, age == 0 ? "今天更新過" : age + " 天前更新");
        // An age above 10000 days is shown as never updated instead of printing the number.
        string msg = age > 10000 ? "從來沒更新過" : "已 " + age + " 天沒更新";
        var item = Make("病毒碼", Status.Bad, msg);
        item.Fix = log =>
        {
            var mp = MpCmdRun();
            if (mp == null) { log("  ✗ 找不到 MpCmdRun.exe"); return; }
            log("  更新病毒碼中，最久 5 分鐘…");
            string o;
            int r = Core.Run(mp, "-SignatureUpdate", 300000, out o);
            // A failed update is retried once with -MMPC. A timeout, -999, is not retried, so the
            // two waits together are capped at 10 minutes.
            if (r != 0 && r != -999) r = Core.Run(mp, "-SignatureUpdate -MMPC", 300000, out o);
            log(r == 0 ? "  病毒碼已更新" : "  ✗ 病毒碼更新失敗（確認有網路，重開機後再按一次）");
        };
        return item;
    }

    static Item ChkExcl()
    {
        var pref = First("MSFT_MpPreference");
        if (pref == null) return Make("排除清單", Status.Warn, "讀不到（Defender 尚未運作）");
        var paths = new List<string>(); var exts = new List<string>();
        // A missing or non-array property becomes an empty list.
        paths.AddRange(P(pref, "ExclusionPath") as string[] ?? new string[0]);
        exts.AddRange(P(pref, "ExclusionExtension") as string[] ?? new string[0]);
        var wide = paths.Where(WideExclusion).ToList();
        // Each extension is stripped of dots, stars and spaces before matching. For example,
        // "*.EXE" becomes "exe" and is flagged, and ".*" becomes empty and is treated as "*", so
        // it is flagged too.
        wide.AddRange(exts.Where(x => new[] { "exe", "dll", "js", "vbs", "ps1", "bat", "scr", "*" }.Contains(x.Trim('.', '*', ' ').Length == 0 ? "*" : x.Trim('.', '*', ' ').ToLowerInvariant())));
        if (wide.Count > 0)
            return Make("排除清單", Status.Warn, "範圍過大：" + string.Join("、", wide) + " → 等於沒保護，請到 Windows 安全性確認後刪除");
        return Make("排除清單", Status.Ok, "沒有過大的排除");
    }

    // ---------- 修復 ----------
    // 一輪結束後清單上還有「可修」的項目就再跑一輪，最多兩輪
    public static List<Item> FixAll(Action<string> log)
    {
        // The flag is reset first so that only fixes run in this call can set it.
        NeedReboot = false;
        // Privileges are enabled once, before any fix touches the registry.
        Reg.EnablePrivileges();
        log("作業系統：" + Reg.Show(Reg.Get(LM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName")) + " 組建 " + Reg.Show(Reg.Get(LM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")));
        // Tried records the names of items whose fixes were run. It decides the final message and
        // the restart decision below.
        var tried = new HashSet<string>();
        // A second pass lets fixes that depend on earlier ones, such as preferences that need a
        // running service, take effect.
        for (int pass = 1; pass <= 2; pass++)
        {
            var before = Scan();
            // Only Bad items that carry a Fix are run. Warnings are reported but never repaired.
            var todo = before.Where(i => i.State == Status.Bad && i.Fix != null).ToList();
            // When nothing is left to repair, the loop stops early, and that also skips the pause.
            if (todo.Count == 0) break;
            log(pass == 1 ? "── 開始修復 ──" : "── 再補一輪 ──");
            foreach (var it in todo)
            {
                log("【" + it.Name + "】" + it.Detail);
                try { it.Fix(log); } catch (Exception ex) { log("  ✗ 失敗：" + ex.Message); }
                // A fix counts as tried even when it throws, because the failure is only logged.
                if (!tried.Contains(it.Name)) tried.Add(it.Name);
            }
            // The pause gives started services and changed settings time to settle before the next
            // scan.
            Thread.Sleep(4000);
        }
        // The final scan is returned whether or not any fix ran, so the caller always shows
        // current states.
        var after = Scan();
        // 服務在跑、即時保護也開著，又沒改過服務啟動設定，就不必重開機
        var rt = after.FirstOrDefault(i => i.Name == "即時保護");
        var ok = after.FirstOrDefault(i => i.Name == "服務執行中");
        var cfg = after.FirstOrDefault(i => i.Name == "服務啟動設定");
        // The restart flag is cleared only when real-time protection and the running-services
        // check are both Ok in the final scan.
        if (rt != null && rt.State == Status.Ok && ok != null && ok.State == Status.Ok)
        {
            // Even then, having run the service startup fix keeps the restart flag, because new
            // Start values take effect only at the next boot.
            if (cfg == null || !tried.Contains(cfg.Name)) NeedReboot = false;
        }
        log(tried.Count == 0 ? "沒有需要修的項目。" : "── 修復結束，以上方清單的最新狀態為準 ──");
        return after;
    }
}
