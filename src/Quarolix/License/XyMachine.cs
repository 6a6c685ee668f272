/*
 * Builds the machine identity used for licensing. HardwareSources reads the raw SMBIOS table
 * through GetSystemFirmwareTable, parses the first type 1 and type 2 structures, and keeps the
 * UUID and serial strings that are not known placeholders. MachineGuid reads the Windows
 * cryptography GUID, and SystemDiskId asks the disk under the system drive for its descriptor
 * strings. Identity hashes these values together with the product name into a hardware id and a
 * system id, and RequestCode folds both into a short readable code. Every reader returns empty
 * instead of throwing, so a missing source changes the hashed inputs rather than failing the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Quarolix.License
{
    // ============================================================
    //  XyMachine
    //  給 Win7+ 的「硬體碼」用。
    // ============================================================
    internal static class XyMachine
    {
        const uint RSMB = 0x52534D42;                  // 'RSMB'
        const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        /// <summary>
        /// The alphabet has 31 characters and leaves out 0, 1, I, L and O. RequestCode indexes it
        /// with a byte modulo 31, so every index lands inside it.
        /// </summary>
        const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(
            uint provider, uint id, byte[] buffer, uint size);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share,
            IntPtr sec, uint disp, uint flags, IntPtr tmpl);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr h, uint code,
            byte[] inBuf, uint inSize, byte[] outBuf, uint outSize,
            out uint returned, IntPtr overlapped);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        // ---------- SMBIOS ----------
        private static string Norm(string s)
        {
            // Trims whitespace and NUL padding, then upper-cases only ASCII a-z so the result does
            // not depend on culture; for example " Abc\0" becomes "ABC". BadStrings is compared
            // against this upper-case form.
            s = s.Trim(' ', '\t', '\r', '\n', '\0');
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= 'a' && c <= 'z') sb.Append((char)(c - 32));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Latin1(byte[] b, int off, int len)
        {
            // 直接逐位轉，避開字元集問題。
            char[] c = new char[len];
            for (int i = 0; i < len; i++) c[i] = (char)b[off + i];
            return new string(c);
        }

        private static byte[] ReadSmbios()
        {
            try
            {
                // With a null buffer and size 0, the call returns the size it needs; 0 means the
                // table could not be read.
                uint n = GetSystemFirmwareTable(RSMB, 0, null, 0);
                if (n == 0) return new byte[0];
                var raw = new byte[n];
                // If the second call copies fewer bytes than the first call announced, the read
                // counts as a failure.
                if (GetSystemFirmwareTable(RSMB, 0, raw, n) != n) return new byte[0];
                // The buffer starts with an 8-byte header whose 32-bit field at offset 4 is the
                // table length. A length that is negative or runs past the buffer is clamped to
                // the bytes returned after the header.
                int len = BitConverter.ToInt32(raw, 4);
                if (len < 0 || 8 + len > raw.Length) len = raw.Length - 8;
                var r = new byte[len];
                Buffer.BlockCopy(raw, 8, r, 0, len);
                return r;
            }
            catch { return new byte[0]; }
        }

        private sealed class Entry
        {
            public byte[] Fmt;
            public List<string> Strings;
        }

        /// <summary>
        /// Walks the SMBIOS structures. Each has a type byte, a length byte covering its formatted
        /// area, then NUL-terminated strings ended by an extra NUL. Only the first structure of
        /// type 1 and of type 2 is kept. Parsing stops at a bad length, at end-of-table type 127,
        /// or when fewer than 4 bytes remain.
        /// </summary>
        private static Dictionary<int, Entry> Parse(byte[] table)
        {
            var found = new Dictionary<int, Entry>();
            int pos = 0;
            while (pos + 4 <= table.Length)
            {
                int type = table[pos], len = table[pos + 1];
                if (len < 4 || pos + len > table.Length) break;
                var fmt = new byte[len];
                Buffer.BlockCopy(table, pos, fmt, 0, len);
                int scan = pos + len;
                var strings = new List<string>();
                while (scan < table.Length)
                {
                    int z = Array.IndexOf(table, (byte)0, scan);
                    if (z < 0) z = table.Length;
                    // A zero-length string at a string slot is the closing NUL of the set, so the
                    // set ends here and that NUL is skipped.
                    if (z == scan) { scan++; break; }
                    strings.Add(Latin1(table, scan, z - scan));
                    scan = z + 1;
                }
                // A structure with no strings still ends with two NULs, but the loop consumed only
                // one, so the position moves to len + 2 to land on the next structure.
                if (strings.Count == 0) scan = Math.Max(scan, pos + len + 2);
                if ((type == 1 || type == 2) && !found.ContainsKey(type))
                    found[type] = new Entry { Fmt = fmt, Strings = strings };
                if (type == 127) break;
                pos = scan;
            }
            return found;
        }

        /// <summary>
        /// The formatted byte at off is a 1-based index into the string set. Both 0 and an index
        /// past the set mean no string and give empty.
        /// </summary>
        private static string StringAt(Entry e, int off)
        {
            if (off >= e.Fmt.Length) return "";
            int i = e.Fmt[off];
            if (i == 0 || i > e.Strings.Count) return "";
            return e.Strings[i - 1];
        }

        private static readonly HashSet<string> BadStrings = new HashSet<string>(StringComparer.Ordinal)
        {
            "", "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "SYSTEM SERIAL NUMBER",
            "NONE", "N/A", "NA", "0123456789", "NOT APPLICABLE", "INVALID",
            "NOT SPECIFIED", "SERIAL", "BASE BOARD SERIAL NUMBER", "0",
        };
        private static readonly HashSet<string> BadUuids = new HashSet<string>(StringComparer.Ordinal)
        {
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "03000200-0400-0500-0006-000700080009",
        };

        /// <summary>
        /// Formats 16 bytes at o as UUID text. The first three fields are read with BitConverter in
        /// machine byte order (little-endian on x86/x64), and the last eight bytes are written in
        /// stored order as upper-case hex.
        /// </summary>
        private static string UuidText(byte[] f, int o)
        {
            var tail = new StringBuilder();
            for (int i = 8; i < 10; i++) tail.Append(f[o + i].ToString("X2"));
            tail.Append('-');
            for (int i = 10; i < 16; i++) tail.Append(f[o + i].ToString("X2"));
            return string.Format("{0:X8}-{1:X4}-{2:X4}-{3}",
                BitConverter.ToUInt32(f, o), BitConverter.ToUInt16(f, o + 4),
                BitConverter.ToUInt16(f, o + 6), tail);
        }

        /// <summary>
        /// Result keys are U for the type 1 UUID, S for the type 1 serial and B for the type 2
        /// serial. A key is left out when its value is listed in BadUuids or BadStrings, and since
        /// "" is listed, an absent string never appears.
        /// </summary>
        public static Dictionary<string, string> HardwareSources()
        {
            var found = new Dictionary<string, string>();
            Dictionary<int, Entry> tab;
            try { tab = Parse(ReadSmbios()); }
            catch { tab = new Dictionary<int, Entry>(); }

            Entry bios, board;
            if (tab.TryGetValue(1, out bios))
            {
                // The UUID occupies bytes 8 to 23 of the type 1 structure, so a formatted area
                // shorter than 24 bytes has none.
                if (bios.Fmt.Length >= 24)
                {
                    string uuid = UuidText(bios.Fmt, 8);
                    if (!BadUuids.Contains(uuid)) found["U"] = uuid;
                }
                // Offset 7 holds the serial-number string index in both type 1 and type 2
                // structures.
                string serial = Norm(StringAt(bios, 7));
                if (!BadStrings.Contains(serial)) found["S"] = serial;
            }
            if (tab.TryGetValue(2, out board))
            {
                string serial = Norm(StringAt(board, 7));
                if (!BadStrings.Contains(serial)) found["B"] = serial;
            }
            return found;
        }

        public static string MachineGuid()
        {
            try
            {
                // The 64-bit registry view is opened explicitly so that a 32-bit process is not
                // redirected to the 32-bit view.
                using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var v = key == null ? null : key.GetValue("MachineGuid");
                    // The value is trimmed and lower-cased. A missing key or value yields empty,
                    // which is still hashed by Identity.
                    return v == null ? "" : v.ToString().Trim().ToLowerInvariant();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Opens the device with access 0, enough for these query codes, sends one control code,
        /// and returns only the bytes the driver reported. Any open or control failure gives an
        /// empty array, and the handle is always closed.
        /// </summary>
        private static byte[] Ioctl(string path, uint code, byte[] inBuf)
        {
            IntPtr h = CreateFileW(path, 0, 0x3 /*share r+w*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return new byte[0];
            try
            {
                var outBuf = new byte[2048];
                uint returned;
                if (!DeviceIoControl(h, code, inBuf, (uint)(inBuf == null ? 0 : inBuf.Length),
                    outBuf, (uint)outBuf.Length, out returned, IntPtr.Zero)) return new byte[0];
                var r = new byte[returned];
                Buffer.BlockCopy(outBuf, 0, r, 0, (int)returned);
                return r;
            }
            finally { CloseHandle(h); }
        }

        public static string SystemDiskId()
        {
            try
            {
                // SystemDrive looks like "C:". Dropping a trailing backslash makes the path
                // \\.\C:, the volume device rather than its root folder.
                string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
                if (drive == "") drive = "C:";
                byte[] ext = Ioctl("\\\\.\\" + drive, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null);
                if (ext.Length < 12) return "";
                // The extents reply starts with a 4-byte count and 4 bytes of padding, so offset 8
                // is the disk number of the first extent. That number selects PhysicalDrive; later
                // extents are ignored.
                uint idx = BitConverter.ToUInt32(ext, 8);
                var query = new byte[12];           // StorageDeviceProperty(0) / Standard(0)
                byte[] d = Ioctl("\\\\.\\PhysicalDrive" + idx, IOCTL_STORAGE_QUERY_PROPERTY, query);
                // The standard storage descriptor stores offsets to its own strings: offset 16
                // holds the product id offset and offset 24 the serial number offset. Each is 0
                // when the string is absent.
                if (d.Length < 28) return "";
                string model = Norm(CStr(d, BitConverter.ToInt32(d, 24)));
                if (BadStrings.Contains(model)) return "";
                // The result is the offset-16 string and the offset-24 string joined by '|'. If
                // the offset-24 string is missing or a placeholder, the whole id is empty.
                return Norm(CStr(d, BitConverter.ToInt32(d, 16))) + "|" + model;
            }
            catch { return ""; }
        }

        private static string CStr(byte[] d, int off)
        {
            // An offset of 0 means there is no such string. A string without a terminating NUL
            // runs to the end of the reply.
            if (off <= 0 || off >= d.Length) return "";
            int z = Array.IndexOf(d, (byte)0, off);
            if (z < 0) z = d.Length;
            return Latin1(d, off, z - off);
        }

        // ---------- 身分 ----------
        private static string Sha(string text)
        {
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The system id mixes product, MachineGuid and disk id, so it changes when either of them
        /// changes. The hardware id uses the first present source in the order U, B, S, hashed with
        /// its letter so equal values from different sources give different ids.
        /// </summary>
        public static XyIdentity Identity(string product)
        {
            var hw = HardwareSources();
            string guid = MachineGuid();
            var id = new XyIdentity { Disk = SystemDiskId() };
            id.SystemId = Sha("quarolix-sys-v2|" + product + "|" + guid + "|" + id.Disk);
            foreach (string s in new[] { "U", "B", "S" })
            {
                if (hw.ContainsKey(s))
                {
                    id.HardwareId = Sha("quarolix-lic-v1|" + product + "|" + s + "|" + hw[s]);
                    id.Source = s;
                    break;
                }
            }
            // UUID、主機板、機身序號都是假的/被抹掉時，退回 MachineGuid，
            // 好過讓所有這類機器的硬體碼撞在一起。
            if (id.HardwareId == null)
            {
                id.HardwareId = Sha("quarolix-lic-v1|" + product + "|G|" + guid);
                // Weak is set to 1 only on this fallback path.
                id.Source = "G"; id.Weak = 1;
            }
            id.Code = RequestCode(id.HardwareId, id.SystemId);
            return id;
        }

        /// <summary>
        /// Hashes the two ids and maps each of the first 10 digest bytes to CodeAlphabet by value
        /// modulo 31. A byte of 200 gives index 200 % 31 = 14, which is 'G'. The 10 characters are
        /// grouped 4-4-2, as in ABCD-EFGH-JK, and the same ids always give the same code.
        /// </summary>
        public static string RequestCode(string hw, string sys)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes(hw + "|" + sys));
                var sb = new StringBuilder(10);
                for (int i = 0; i < 10; i++) sb.Append(CodeAlphabet[h[i] % 31]);
                string c = sb.ToString();
                return c.Substring(0, 4) + "-" + c.Substring(4, 4) + "-" + c.Substring(8);
            }
        }
    }
}
