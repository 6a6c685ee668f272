/*
 * Reads a registry policy file (Registry.pol): the signature "PReg" and version 1, then entries
 * [key;value;type;size;data], where brackets and semicolons are UTF-16LE characters, key and value
 * are NUL-terminated UTF-16LE strings, type and size are little-endian 32-bit numbers and data is
 * size bytes. Filter rebuilds the file without the DWORD entries a rule judges bad; every other
 * entry is copied byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class PolicyFileReader
{
    const uint Signature = 0x67655250;   // "PReg"
    const int RegDword = 4;

    // 回傳拿掉壞項目後的檔案內容，拿掉的數值名稱加進 found；看不懂的檔案回傳 null
    public static byte[] Filter(byte[] pol, Func<string, string, int, bool> bad, List<string> found)
    {
        if (pol == null || pol.Length < 8 || BitConverter.ToUInt32(pol, 0) != Signature || BitConverter.ToUInt32(pol, 4) != 1) return null;
        var names = new List<string>();
        using (var o = new MemoryStream())
        {
            o.Write(pol, 0, 8);
            int pos = 8;
            while (pos < pol.Length)
            {
                int start = pos;
                string key, value;
                if (!Mark(pol, ref pos, '[') || (key = Text(pol, ref pos)) == null || !Mark(pol, ref pos, ';')
                    || (value = Text(pol, ref pos)) == null || !Mark(pol, ref pos, ';')
                    || pos + 4 > pol.Length) return null;
                int type = BitConverter.ToInt32(pol, pos); pos += 4;
                if (!Mark(pol, ref pos, ';') || pos + 4 > pol.Length) return null;
                int size = BitConverter.ToInt32(pol, pos); pos += 4;
                if (!Mark(pol, ref pos, ';') || size < 0 || size > pol.Length - pos) return null;
                int data = pos; pos += size;
                if (!Mark(pol, ref pos, ']')) return null;
                if (type == RegDword && size == 4 && bad(key, value, BitConverter.ToInt32(pol, data))) names.Add(value);
                else o.Write(pol, start, pos - start);
            }
            found.AddRange(names);
            return o.ToArray();
        }
    }

    static bool Mark(byte[] b, ref int pos, char c)
    {
        if (pos + 2 > b.Length || b[pos] != (byte)c || b[pos + 1] != 0) return false;
        pos += 2;
        return true;
    }

    // 以 NUL 結尾的 UTF-16LE 字串；沒有結尾就是壞檔
    static string Text(byte[] b, ref int pos)
    {
        for (int i = pos; i + 1 < b.Length; i += 2)
        {
            if (b[i] != 0 || b[i + 1] != 0) continue;
            var s = Encoding.Unicode.GetString(b, pos, i - pos);
            pos = i + 2;
            return s;
        }
        return null;
    }
}
