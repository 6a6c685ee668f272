/*
 * The registry access that Core's scan and repair go through. Reads never throw: an absent or
 * unreadable key or value reads as null. Writes and deletes throw on failure, which Core's Multi
 * logs, and on success they log the full key, the value name and the value that was there before,
 * so the repair log keeps what was changed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

public static class Reg
{
    public static object Get(RegistryKey root, string path, string name)
    {
        try { using (var k = root.OpenSubKey(path)) return k == null ? null : k.GetValue(name); }
        catch { return null; }
    }

    public static bool Exists(RegistryKey root, string path)
    {
        try { using (var k = root.OpenSubKey(path)) return k != null; }
        catch { return false; }
    }

    // 沒有機碼就建立；紀錄原值與新值
    public static void Set(RegistryKey root, string path, string name, object value, RegistryValueKind kind, Action<string> log)
    {
        var old = Get(root, path, name);
        using (var k = root.CreateSubKey(path))
            k.SetValue(name, value, kind);
        log("  已設定 " + root.Name + "\\" + path + " 的 " + name + "：" + Show(old) + " → " + Show(value));
    }

    public static void Del(RegistryKey root, string path, string name, Action<string> log)
    {
        var old = Get(root, path, name);
        using (var k = root.OpenSubKey(path, true))
        {
            if (k == null) throw new ArgumentException("找不到機碼 " + root.Name + "\\" + path);
            k.DeleteValue(name);
        }
        log("  已刪除 " + root.Name + "\\" + path + " 的 " + name + "（原值 " + Show(old) + "）");
    }

    public static string Show(object v)
    {
        if (v == null) return "（無）";
        var b = v as byte[];
        if (b != null) return string.Join(" ", b.Select(x => x.ToString("X2")));
        var a = v as string[];
        if (a != null) return string.Join("; ", a);
        return v.ToString();
    }

    // ---------- 權限 ----------
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct TokenPrivilege { public int Count; public long Luid; public int Attributes; }

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege state, int length, IntPtr previous, IntPtr returned);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    // 打開備份、還原、取得擁有權三個權限；做不到（例如 Mono 上沒有 advapi32）就算了
    public static void EnablePrivileges()
    {
        try
        {
            IntPtr token;
            // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
            if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, 0x20 | 0x08, out token)) return;
            try
            {
                foreach (var p in new[] { "SeBackupPrivilege", "SeRestorePrivilege", "SeTakeOwnershipPrivilege" })
                {
                    var tp = new TokenPrivilege { Count = 1, Attributes = 2 };  // SE_PRIVILEGE_ENABLED
                    if (LookupPrivilegeValue(null, p, out tp.Luid))
                        AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            finally { CloseHandle(token); }
        }
        catch { }
    }
}
