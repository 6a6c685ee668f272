/*
 * Verifies licence tokens of the form payload.signature, both base64url, where the payload is
 * UTF-8 JSON signed with Ed25519. Check runs a fixed sequence: decode, pick the public key named
 * by the payload's key field, and verify the signature over the raw payload bytes. It then checks
 * version, product, what each key may sign, date format, hardware id and, where required, system
 * id. The first failing step sets the reason and returns null, and IsExpired is a separate date
 * test on an accepted payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace Quarolix.License
{
    // ============================================================
    //  XyLicense — licence VERIFY + POLICY
    //  Pure logic, no UI, no network.
    // ============================================================
    public enum LicMode
    {
        Pending, Trial, Gift, Full, Expired, Suspended, Revoked,
        OfflineTooLong, NeedOnline, Plan, PlanExpired
    }

    internal static class XyLicense
    {
        public const int TrialMaxDays = 31;
        public const int PromoMaxDays = 366;
        public const string PromoLabel = "\u9650\u6642\u514D\u8CBB";

        /// <summary>
        /// Accepts base64url by mapping '-' and '_' back and restoring padding, so a 6-character
        /// string gets "==". A length of 4n+1 is never valid base64 and throws FormatException,
        /// which Check reports as a format error.
        /// </summary>
        private static byte[] B64d(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException();
            }
            return Convert.FromBase64String(s);
        }

        private static DateTime ParseDate(object o)
        {
            return DateTime.ParseExact((string)o, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static object Get(Dictionary<string, object> p, string k)
        {
            object v;
            return p.TryGetValue(k, out v) ? v : null;
        }

        /// <summary>Verify a licence.
        /// <paramref name="pubkeys"/> is key-id -> 32-byte public key. Only the signing
        /// key matching the payload's own <c>key</c> field is ever consulted.
        /// Returns the parsed payload, or null with a Chinese reason.</summary>
        public static Dictionary<string, object> Check(
            string text, Dictionary<string, byte[]> pubkeys,
            string product, string hw, string sys, out string reason)
        {
            byte[] data, sig;
            Dictionary<string, object> p;
            string[] parts;
            try
            {
                parts = (text ?? "").Trim().Split('.');
                if (parts.Length != 2) throw new FormatException();
                data = B64d(parts[0]);
                sig = B64d(parts[1]);
                // The strict decoder throws on invalid UTF-8 instead of inserting replacement
                // characters. JSON that is not an object, such as an array, is also rejected.
                string json = new UTF8Encoding(false, true).GetString(data);
                p = new JavaScriptSerializer().DeserializeObject(json)
                    as Dictionary<string, object>;
                if (p == null) throw new FormatException();
            }
            catch { reason = "格式錯誤"; return null; }

            // Pick the verifying key from the payload's own `key` field —
            // a forged identifier still has to verify.
            string keyId = Get(p, "key") as string;
            byte[] pub;
            if (keyId == null || !pubkeys.TryGetValue(keyId, out pub)) { reason = "不認得的簽章鑰"; return null; }
            // The signature covers the decoded payload bytes exactly, so every field check below
            // runs only on signed content.
            if (!XyEd25519.Verify(pub, data, sig)) { reason = "簽章不符"; return null; }
            var v = Get(p, "v");
            // JavaScriptSerializer yields an int for a small whole number, so a string "1" or 1.5
            // fails here.
            if (!(v is int) || (int)v != 1) { reason = "版本不符"; return null; }
            if ((Get(p, "product") as string) != product) { reason = "產品不符"; return null; }

            string kind = Get(p, "kind") as string;
            if (keyId == "trial")
            {
                if (kind != "trial") { reason = "試用鑰只能簽試用"; return null; }
                int span;
                try { span = (ParseDate(Get(p, "expires")) - ParseDate(Get(p, "issued"))).Days; }
                catch { reason = "日期格式錯誤"; return null; }
                // A trial token may span up to 31 days, or 366 when its label equals PromoLabel.
                // The span is whole days from issued to expires, and a negative span also fails.
                int cap = (Get(p, "label") as string) == PromoLabel ? PromoMaxDays : TrialMaxDays;
                if (span < 0 || span > cap) { reason = "試用天數超過上限"; return null; }
            }
            else if (keyId == "main")
            {
                // Under the main key, kind must be present and not "trial"; other key ids get
                // neither restriction.
                if (string.IsNullOrEmpty(kind) || kind == "trial")
                { reason = "正式鑰不能簽這種種類"; return null; }
            }
            object ex = Get(p, "expires");
            // For keys other than "trial", this is the first check of the expires format. A
            // missing expires is allowed and never counts as expired in IsExpired.
            if (ex != null) { try { ParseDate(ex); } catch { reason = "日期格式錯誤"; return null; } }
            if ((Get(p, "hw") as string) != hw) { reason = "硬體碼不符"; return null; }
            object bs = Get(p, "sys");
            // The system id must match for a gift, or whenever the payload carries sys at all;
            // otherwise it is not compared.
            if (kind == "gift" || bs != null)
            {
                if ((bs as string) != sys) { reason = "系統碼不符"; return null; }
            }
            reason = "";
            return p;
        }

        /// <summary>
        /// Compares dates only, so a licence is still valid on its expiry day and expired from the
        /// next day. An absent or empty expires never expires. A malformed expires throws here,
        /// because only Check validates its format.
        /// </summary>
        public static bool IsExpired(Dictionary<string, object> payload, DateTime today)
        {
            string ex = Get(payload, "expires") as string;
            return !string.IsNullOrEmpty(ex) && today.Date > ParseDate(ex);
        }

        public static readonly string[] PromoProducts = new[] { "vcredist", "defenderon" };
    }

    // ============================================================
    //  LicRules — POLICY：由授權內容與狀態決定模式
    // ============================================================
    internal static class LicRules
    {
        public const int OfflineMaxDays = 14;   // 有授權時，多久沒連上伺服器就受限
        public const int GraceDays = 3;         // 從沒拿到授權時的離線寬限

        /// <summary>
        /// A server block wins over everything. Without a licence the first days are a grace
        /// period. A trial counts down to its end date and needs no server contact; every other
        /// kind needs a server confirmation within OfflineMaxDays, and an unknown kind is a plan.
        /// Days are counted on the Taiwan calendar date.
        /// </summary>
        public static LicMode Decide(string kind, DateTime? expires, string blocked, DateTime now,
            DateTime? lastOk, DateTime firstSeen, out int days)
        {
            days = 0;
            if (blocked == "suspended") return LicMode.Suspended;
            if (blocked == "revoked") return LicMode.Revoked;
            if (string.IsNullOrEmpty(kind))
                return (now - firstSeen).TotalDays <= GraceDays ? LicMode.Pending : LicMode.NeedOnline;
            DateTime today = TwDate(now);
            if (expires.HasValue) days = (expires.Value.Date - today).Days;
            if (kind == "trial")
                return days < 0 ? LicMode.Expired : LicMode.Trial;
            // 從沒確認過也算太久沒連線
            if (!lastOk.HasValue || (now - lastOk.Value).TotalDays > OfflineMaxDays) return LicMode.OfflineTooLong;
            if (kind == "full") return LicMode.Full;
            if (kind == "gift") return LicMode.Gift;
            return days < 0 ? LicMode.PlanExpired : LicMode.Plan;
        }

        public static bool IsLocked(LicMode m)
        {
            return m == LicMode.Expired || m == LicMode.Suspended || m == LicMode.Revoked
                || m == LicMode.OfflineTooLong || m == LicMode.NeedOnline || m == LicMode.PlanExpired;
        }

        // 時鐘往回調不算：取三者最晚
        public static DateTime EffectiveNow(DateTime now, DateTime lastSeen, DateTime serverTime)
        {
            DateTime t = now;
            if (lastSeen > t) t = lastSeen;
            if (serverTime > t) t = serverTime;
            return t;
        }

        // 台灣（UTC+8）的日期
        public static DateTime TwDate(DateTime utc)
        {
            return utc.AddHours(8).Date;
        }
    }
}
