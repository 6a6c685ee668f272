// Shared by the tests: runs go one at a time (Core, the registry and the forms are shared state),
// the registry is Mono's under MONO_REGISTRY_PATH (see README), and the program is started as a
// user starts it.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Quarolix.License;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support
{
    /// <summary>
    /// Security.exe is expected next to the test assembly.
    /// </summary>
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Security.exe");

    public static string Repo
    {
        get
        {
            var d = Path.GetDirectoryName(Exe);
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }

    public static string TempDir()
    {
        // A new GUID makes every call a fresh, empty folder; the folders are not deleted.
        var d = Path.Combine(Path.GetTempPath(), "SecurityTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // 清掉測試會種的機碼，每個測試從乾淨的機器開始
    public static void CleanRegistry()
    {
        // Stops the test before any delete unless MONO_REGISTRY_PATH is set.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")), "MONO_REGISTRY_PATH 要指到暫存資料夾（見 README）");
        // With false, DeleteSubKeyTree does not throw when the key is already missing.
        foreach (var k in new[] { "SOFTWARE", "SYSTEM" }) Registry.LocalMachine.DeleteSubKeyTree(k, false);
        foreach (var k in Registry.Users.GetSubKeyNames()) Registry.Users.DeleteSubKeyTree(k, false);
    }

    public static void Set(RegistryKey root, string path, string name, object value, RegistryValueKind kind)
    {
        using (var k = root.CreateSubKey(path)) k.SetValue(name, value, kind);
    }

    // 像使用者一樣在 Mono 上跑 Security.exe；回傳結束代碼
    public static int Run(string env, params string[] args)
    {
        // Every argument is wrapped in double quotes so paths with spaces arrive as one argument.
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        { UseShellExecute = false };
        // With null the variable is left as this process already has it.
        if (env != null) psi.EnvironmentVariables["QUAROLIX_LIC_SERVER"] = env;
        using (var p = Process.Start(psi))
        {
            Assert.True(p.WaitForExit(120000), "Security.exe 沒有結束");
            return p.ExitCode;
        }
    }

    // 本機的授權狀態檔先換成 json，跑完 run 放回原樣（本來沒有就刪掉）
    public static void WithLicenceState(string json, Action<string> run)
    {
        // A LicenseGate is built only to read StatePath, the file whose contents are swapped.
        var path = new LicenseGate(null, MainForm.LicProduct, "", "", "").StatePath;
        var old = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try { File.WriteAllText(path, json); run(path); }
        finally { if (old != null) File.WriteAllBytes(path, old); else File.Delete(path); }
    }

    public static T Field<T>(object o, string name)
    {
        // Reads a private instance field by name; a wrong name makes GetField return null, and the
        // call then throws.
        return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }
}
