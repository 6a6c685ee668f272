/*
 * These tests plant switched-off security settings in the registry, in a policy file or in a
 * scheduled task, run Core.Scan and Core.FixAll, and check both the items reported and the log
 * lines the repair writes. Each registry test calls Support.CleanRegistry first because the
 * registry is shared between tests. The policy file tests build Registry.pol bytes with Entry and
 * check that PolicyFileReader keeps, drops or rejects them. RulesTheChecksRestOn pins down, value
 * by value, the helpers the checks use: BadPolicy, ImageFile, AvActive and WideExclusion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class CoreTests
{
    /// <summary>
    /// Service key prefix; a service name is appended directly, as in SVC + "WinDefend".
    /// </summary>
    const string SVC = @"SYSTEM\CurrentControlSet\Services\";
    const string IFEO = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\MsMpEng.exe";
    /// <summary>
    /// A user's subkey under HKEY_USERS; DisallowRun starts with a backslash so Sid + DisallowRun
    /// forms a full path below it.
    /// </summary>
    const string Sid = "S-1-5-21-1000-2000-3000-1001";
    const string DisallowRun = @"\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun";

    /// <summary>
    /// Single throws when no item or more than one item has the name, so a missing or duplicated
    /// check fails the test there.
    /// </summary>
    static Item Find(List<Item> r, string name) { return r.Single(i => i.Name == name); }

    [Fact]
    public void ScanFindsDefenderSwitchedOffAndFixAllRepairsIt()
    {
        Support.CleanRegistry();
        var lm = Registry.LocalMachine;
        // Seven settings are planted, one per kind of damage; HideSCAHealth sits under the
        // Explorer policies key, yet the assertions expect it in the group policy item.
        Support.Set(lm, @"SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", 1, RegistryValueKind.DWord);
        Support.Set(lm, @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring", 1, RegistryValueKind.DWord);
        Support.Set(lm, @"SOFTWARE\Microsoft\Windows Defender", "DisableAntiVirus", 1, RegistryValueKind.DWord);
        Support.Set(lm, IFEO, "Debugger", "svchost.exe", RegistryValueKind.String);
        Support.Set(Registry.Users, Sid + DisallowRun, "1", "MsMpEng.exe", RegistryValueKind.String);
        Support.Set(lm, SVC + "WinDefend", "Start", 4, RegistryValueKind.DWord);
        Support.Set(lm, @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "HideSCAHealth", 1, RegistryValueKind.DWord);

        var scan = Core.Scan();
        // The scan reports a fixed set of 14 items, whether each is Ok or Bad.
        Assert.Equal(14, scan.Count);
        var policy = Find(scan, "群組原則停用");
        Assert.Equal(Status.Bad, policy.State);
        Assert.Contains("DisableAntiSpyware", policy.Detail);
        Assert.Contains("DisableRealtimeMonitoring", policy.Detail);
        Assert.Contains("HideSCAHealth", policy.Detail);
        Assert.Equal("被關閉：DisableAntiVirus", Find(scan, "防毒總開關").Detail);
        Assert.Equal(Status.Bad, Find(scan, "程式被封鎖").State);
        // Splitting on "MsMpEng.exe" gives one more piece than there are occurrences, so a result
        // of 2 means the name appears twice: for example "a MsMpEng.exe b MsMpEng.exe" splits into
        // three pieces.
        Assert.Equal(2, Find(scan, "程式被封鎖").Detail.Split(new[] { "MsMpEng.exe" }, StringSplitOptions.None).Length - 1);
        Assert.Equal("被停用：WinDefend", Find(scan, "服務啟動設定").Detail);

        var log = new StringBuilder();
        var after = Core.FixAll(x => log.AppendLine(x));
        var text = log.ToString();
        // The expected texts follow Reg's log formats: Del writes "name（原值 old）" and Set writes
        // "name：old → new". They show that DisableAntiSpyware is deleted while DisableAntiVirus is
        // set to 0.
        Assert.Contains("DisableAntiSpyware（原值 1）", text);
        Assert.Contains("DisableAntiVirus：1 → 0", text);
        Assert.Contains("Debugger（原值 svchost.exe）", text);
        Assert.Contains("（原值 MsMpEng.exe）", text);
        Assert.Contains("Start：4 → 2", text);
        Assert.True(Core.NeedReboot);
        // FixAll returns a fresh list of items that is read the same way as the scan's.
        foreach (var n in new[] { "群組原則停用", "防毒總開關", "程式被封鎖", "服務啟動設定" })
            Assert.Equal(Status.Ok, Find(after, n).State);
        Assert.Null(Reg.Get(lm, IFEO, "Debugger"));
        Assert.Null(Reg.Get(Registry.Users, Sid + DisallowRun, "1"));
        // DisableAntiVirus and Start stay present with new values, while the Debugger and
        // DisallowRun values are gone.
        Assert.Equal(0, Reg.Get(lm, @"SOFTWARE\Microsoft\Windows Defender", "DisableAntiVirus"));
        Assert.Equal(2, Reg.Get(lm, SVC + "WinDefend", "Start"));
    }

    [Fact]
    public void RulesTheChecksRestOn()
    {
        const string wd = @"SOFTWARE\Policies\Microsoft\Windows Defender";
        // SpynetReporting is judged by its value: 0 is bad and 2 is not.
        Assert.True(Core.BadPolicy(wd + @"\Spynet", "SpynetReporting", 0));
        Assert.False(Core.BadPolicy(wd + @"\Spynet", "SpynetReporting", 2));
        // Key and value names are matched without regard to case.
        Assert.True(Core.BadPolicy(wd.ToUpperInvariant(), "passivemode", 1));
        Assert.False(Core.BadPolicy(wd, "PassiveMode", 0));
        // The same name outside the Policies tree is not flagged.
        Assert.False(Core.BadPolicy(@"SOFTWARE\Microsoft\Windows Defender", "DisableAntiSpyware", 1));
        // Any Disable… name under Real-Time Protection is flagged, not only names the rules
        // already list.
        Assert.True(Core.BadPolicy(wd + @"\Real-Time Protection", "DisableSomethingNew", 1));
        Assert.True(Core.BadPolicy(wd + @"\UX Configuration", "Notification_Suppress", 1));
        // UILockdown directly under the Security Center key passes, while the Notifications and
        // Systray subkeys are flagged.
        Assert.False(Core.BadPolicy(wd + " Security Center", "UILockdown", 1));
        Assert.True(Core.BadPolicy(wd + @" Security Center\Notifications", "DisableNotifications", 1));
        Assert.True(Core.BadPolicy(wd + @" Security Center\Systray", "HideSystray", 1));
        Assert.True(Core.BadPolicy(@"SOFTWARE\Policies\Microsoft\Windows Advanced Threat Protection", "ForceDefenderPassiveMode", 1));

        // ImageFile strips the quotes and any arguments. An opening quote with no closing one
        // keeps the rest of the text, a leading \??\ is removed, and null gives "".
        Assert.Equal(@"C:\Program Files\Windows Defender\MsMpEng.exe", Core.ImageFile("\"C:\\Program Files\\Windows Defender\\MsMpEng.exe\" -x"));
        Assert.Equal(@"C:\x\MsMpEng.exe", Core.ImageFile(@"C:\x\MsMpEng.exe -x"));
        Assert.Equal(@"C:\a b\x", Core.ImageFile("\"C:\\a b\\x"));
        Assert.Equal(@"C:\d\wd.sys", Core.ImageFile(@"\??\C:\d\wd.sys"));
        Assert.Equal("", Core.ImageFile(null));

        // The two values differ only by 0x1000, so this pair pins down that bit.
        Assert.True(Core.AvActive(0x61100));
        Assert.False(Core.AvActive(0x60100));

        // A drive root, with or without a backslash, counts as wide; a folder below it and a blank
        // string do not.
        Assert.True(Core.WideExclusion(@"C:\Windows\"));
        Assert.True(Core.WideExclusion("D:"));
        Assert.False(Core.WideExclusion(@"c:\windows\temp"));
        Assert.False(Core.WideExclusion(" "));
    }

    // Registry.pol 的一筆：[key;value;type;size;data]
    static byte[] Entry(string key, string value, int type, byte[] data)
    {
        // Writes one entry in the layout PolicyFileReader parses. Each w call writes UTF-16LE
        // text, key and value get the "\0" that Text looks for, and type and size are written with
        // BitConverter, the same one Filter reads them with.
        var m = new MemoryStream();
        Action<string> w = s => { var b = Encoding.Unicode.GetBytes(s); m.Write(b, 0, b.Length); };
        w("["); w(key + "\0"); w(";"); w(value + "\0"); w(";");
        m.Write(BitConverter.GetBytes(type), 0, 4); w(";");
        m.Write(BitConverter.GetBytes(data.Length), 0, 4); w(";");
        m.Write(data, 0, data.Length); w("]");
        return m.ToArray();
    }

    /// <summary>
    /// "PReg" followed by version 1 as four bytes, which is what Filter's two UInt32 header checks
    /// accept.
    /// </summary>
    static readonly byte[] Header = { (byte)'P', (byte)'R', (byte)'e', (byte)'g', 1, 0, 0, 0 };
    /// <summary>
    /// A DWORD entry that BadPolicy passes, so Filter copies it unchanged; BadOne is a DWORD entry
    /// that BadPolicy flags.
    /// </summary>
    static readonly byte[] Harmless = Entry(@"Software\Policies\Microsoft\Windows Defender\Scan", "CheckForSignaturesBeforeRunningScan", 4, BitConverter.GetBytes(1));
    static readonly byte[] BadOne = Entry(@"Software\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", 4, BitConverter.GetBytes(1));

    [Fact]
    public void PolicyFileIsReportedAndCleanedWithBackup()
    {
        Support.CleanRegistry();
        var dir = Support.TempDir();
        var was = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            // Mono 上 Environment.SystemDirectory 是空字串，所以原則檔就在目前資料夾、檔名含反斜線
            var pol = Path.Combine(dir, @"GroupPolicy\Machine\Registry.pol");
            // The bad entry comes first, so removing it also proves the entry after it is copied
            // intact.
            File.WriteAllBytes(pol, Header.Concat(BadOne).Concat(Harmless).ToArray());
            var item = Find(Core.Scan(), "群組原則檔");
            Assert.Equal(Status.Bad, item.State);
            Assert.StartsWith("內含 1 項關閉設定", item.Detail);

            var log = new StringBuilder();
            var after = Core.FixAll(x => log.AppendLine(x));
            Assert.Contains("已從群組原則檔移除：DisableAntiSpyware", log.ToString());
            // Only BadOne's bytes are gone; the header and Harmless remain byte for byte.
            Assert.Equal(Header.Concat(Harmless).ToArray(), File.ReadAllBytes(pol));
            // The repair leaves exactly one backup next to the file.
            Assert.Single(Directory.GetFiles(dir, "*Registry.pol.bak_*"));
            Assert.Equal(Status.Ok, Find(after, "群組原則檔").State);
        }
        finally { Directory.SetCurrentDirectory(was); }
    }

    [Fact]
    public void PolicyFileReaderRejectsWhatItCannotParse()
    {
        var found = new List<string>();
        var good = Header.Concat(Harmless).ToArray();
        var wrongSig = (byte[])good.Clone(); wrongSig[0] = (byte)'X';
        Assert.Null(PolicyFileReader.Filter(wrongSig, Core.BadPolicy, found));
        // Cutting 3 bytes removes the closing ']' and one data byte. After the size field only 3
        // bytes remain for a size of 4, so Filter returns null at its size check.
        Assert.Null(PolicyFileReader.Filter(Header.Concat(BadOne.Take(BadOne.Length - 3)).ToArray(), Core.BadPolicy, found));
        // found is only filled after the whole file parses, so a rejected file adds no names.
        Assert.Empty(found);
        Assert.Equal(good, PolicyFileReader.Filter(good, Core.BadPolicy, found));
        Assert.Empty(found);
    }

    [Fact]
    public void DisabledDefenderTaskIsReportedAndEnabled()
    {
        Support.CleanRegistry();
        var tasks = Support.TempDir();
        // Both Enabled elements are false, one in the trigger and one in Settings.
        File.WriteAllText(Path.Combine(tasks, "Windows Defender Scheduled Scan.xml"),
            "<Task>\n<Triggers><CalendarTrigger><Enabled>false</Enabled></CalendarTrigger></Triggers>\n<Settings>\n<Enabled>false</Enabled>\n</Settings>\n</Task>\n");
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the repository's stubs/windows folder first on PATH, using ':' as the separator,
        // and SCHTASKS_DIR names the folder holding the task XML.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Support.Repo, "stubs", "windows") + ":" + path);
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
        try
        {
            var item = Find(Core.Scan(), "排程掃描");
            Assert.Equal(Status.Bad, item.State);
            Assert.Equal("被停用：Scheduled Scan", item.Detail);
            var log = new StringBuilder();
            var after = Core.FixAll(x => log.AppendLine(x));
            Assert.Contains("已啟用排程：Windows Defender Scheduled Scan", log.ToString());
            Assert.Equal("都啟用中", Find(after, "排程掃描").Detail);
        }
        finally
        {
            // PATH and SCHTASKS_DIR are put back even if an assertion fails, so later tests see
            // the original environment.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", null);
        }
    }
}
