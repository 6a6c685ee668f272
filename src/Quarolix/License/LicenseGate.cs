/*
 * Decides whether the tool may run by checking a signed licence file bound to this machine,
 * keeping a small JSON state file beside it and polling a licence server over HTTPS. Start loads
 * the state, runs Evaluate once, starts a server check and then an hourly timer. Evaluate
 * re-verifies the licence file, stamps the last-seen time, saves state, sets Mode and DaysLeft
 * through LicRules.Decide and raises Changed. Server calls run on the thread pool in Fetch, and
 * their results are handed back to the UI thread, where Apply updates the state dictionary and
 * ends by calling Evaluate. In the normal flow only the UI thread touches state and Payload, so
 * the status-text methods read whatever the last Evaluate left behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quarolix.License {
    /// <summary>
    /// Holds one product's licence status for the running app; one instance is expected per
    /// product, since the licence and state file names come from the product name.
    /// </summary>
    public sealed class LicenseGate {
        // QUAROLIX_LIC_SERVER（例如 http://127.0.0.1:8765）換掉伺服器的位址
        public static readonly string Url = (Environment.GetEnvironmentVariable("QUAROLIX_LIC_SERVER") ?? "https://lic.vendor.example") + "/api/v1/license";
        public static readonly string RebindKeyUrl = (Environment.GetEnvironmentVariable("QUAROLIX_LIC_SERVER") ?? "https://lic.vendor.example") + "/api/v1/rebind-key";
        public const string RebindPageUrl = "https://lic.vendor.example/rebind";
        public const string LineId = "example_id";
        public const string LineUrl = "https://line.me/ti/p/~example_id";
        public const string DefaultShopUrl = "https://vendor.example/";
        public const string DefaultShopText = "方案與價格請見官網";

        /// <summary>
        /// Folder holding the product's .lic and .state files, chosen by PrepareDir unless the
        /// caller passes one, as the self-test and CliCheck do with a temporary folder.
        /// </summary>
        public readonly string Dir;
        public readonly string LicPath;
        public readonly string StatePath;
        internal readonly XyIdentity Id;
        /// <summary>
        /// Set by Evaluate on every run; the self-test also assigns it directly to render texts for
        /// each mode.
        /// </summary>
        public LicMode Mode;
        /// <summary>
        /// Day count reported by LicRules.Decide for the current Mode; the trial and plan texts
        /// show it, and ShouldNagToday only fires when it is 5 or less.
        /// </summary>
        public int DaysLeft;
        /// <summary>
        /// Claims of the verified licence file, or null when there is no file or it failed
        /// verification; Kind, ToName, LicId and ExpiresText all read from it through P.
        /// </summary>
        public Dictionary<string, object> Payload;
        /// <summary>
        /// Raised at the end of every Evaluate, including the one inside Apply, so listeners see
        /// each new Mode.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Control used only for BeginInvoke, so that server results are applied on its thread.
        /// </summary>
        private readonly Control ui;
        private readonly string appVer;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// 1 while a server check is in flight and 0 otherwise, switched with Interlocked so that
        /// at most one check runs at a time.
        /// </summary>
        private int checking;
        /// <summary>
        /// Optional sink for swallowed exceptions; Log calls it and ignores anything it throws.
        /// </summary>
        public static Action<Exception> ErrorLog;
        public readonly string Product;
        public readonly string AppName;
        public readonly string LockedNote;
        /// <summary>
        /// Message from the most recent Apply, kept so the UI can show the outcome of a background
        /// check later.
        /// </summary>
        public string LastMessage = "";
        /// <summary>
        /// Persisted JSON object with the keys firstSeen, lastSeen, serverTime, lastTry, lastOk,
        /// blocked, shopUrl, shopText and lastNag; times are stored as UTC strings made by U.
        /// </summary>
        private Dictionary<string, object> state = new Dictionary<string, object>();

        public bool Checking {
            get { return checking != 0; }
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, so "ab0f" gives 0xAB and 0x0F; with an odd
        /// length the last digit is dropped, and a non-hex pair throws FormatException.
        /// </summary>
        public static byte[] Hex(string s) {
            byte[] bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i = i + 1) {
                bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Never throws, so it is safe inside catch blocks and background callbacks.
        /// </summary>
        internal static void Log(Exception ex) {
            if (ErrorLog == null) { return; }
            try { ErrorLog(ex); } catch { }
        }

        public LicenseGate(Control ui, string product, string appName, string appVer, string lockedNote)
            : this(ui, product, appName, appVer, lockedNote, null) {
        }

        public LicenseGate(Control ui, string product, string appName, string appVer, string lockedNote, string dir) {
            this.ui = ui;
            Product = product;
            AppName = appName;
            LockedNote = lockedNote ?? "";
            this.appVer = appVer;
            // An explicit folder skips PrepareDir, so neither the shared folder nor its
            // permissions are touched.
            Dir = dir ?? PrepareDir();
            LicPath = Path.Combine(Dir, Product + ".lic");
            StatePath = Path.Combine(Dir, Product + ".state");
            // Identity is computed once here and reused for every verification and server request
            // during this instance's lifetime.
            Id = XyMachine.Identity(Product);
        }

        // 優先放在所有使用者共用的資料夾，寫不進去就退回目前使用者的資料夾
        private static string PrepareDir() {
            // The first-time creation grants the built-in Users group Modify rights with
            // inheritance, so any account on the machine can later rewrite the licence and state
            // files created here.
            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuarolixLicense");
            try {
                if (!Directory.Exists(common)) {
                    Directory.CreateDirectory(common);
                    // Failure to change permissions is only logged; the folder is still used if
                    // the write probe below succeeds.
                    try {
                        DirectorySecurity sec = Directory.GetAccessControl(common);
                        sec.AddAccessRule(new FileSystemAccessRule(
                            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                            FileSystemRights.Modify,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                        Directory.SetAccessControl(common, sec);
                    } catch (Exception ex) {
                        Log(ex);
                    }
                }
                // Writes and deletes a throwaway file to prove the current account can write here;
                // any exception sends control to the per-user fallback folder.
                string probe = Path.Combine(common, ".w");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return common;
            } catch {
                string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuarolixLicense");
                Directory.CreateDirectory(local);
                return local;
            }
        }

        public bool Locked {
            // Whether a mode counts as locked is decided by LicRules.IsLocked; the self-test
            // expects Expired, Suspended, Revoked, OfflineTooLong, NeedOnline and PlanExpired to
            // be locked, and Pending, Trial, Gift and Full to be open.
            get { return LicRules.IsLocked(Mode); }
        }

        /// <summary>
        /// Reads one licence claim; it returns null when there is no verified Payload, the key is
        /// absent or the value is not a string.
        /// </summary>
        private string P(string k) {
            object v;
            if (Payload == null || !Payload.TryGetValue(k, out v)) { return null; }
            return v as string;
        }

        public string Kind { get { return P("kind"); } }
        public string ToName { get { return P("to") ?? ""; } }
        public string LicId { get { return P("id") ?? ""; } }
        public string ExpiresText { get { return P("expires") ?? ""; } }
        /// <summary>
        /// The shop link and text come from the server through Apply, and the built-in defaults
        /// apply until an accepted value has been saved.
        /// </summary>
        public string ShopUrl { get { return GetStr("shopUrl") ?? DefaultShopUrl; } }
        public string ShopText { get { return GetStr("shopText") ?? DefaultShopText; } }
        /// <summary>
        /// Falls back from the label claim to the kind claim, then to an empty string.
        /// </summary>
        public string PlanLabel { get { return P("label") ?? Kind ?? ""; } }

        public bool IsPromo {
            // A promo is a trial licence whose label claim equals that exact text; any other label
            // counts as an ordinary trial.
            get { return Kind == "trial" && P("label") == "限時免費"; }
        }

        private bool PromoProduct {
            // Product-level promo flag from XyLicense.PromoProducts, used to change the texts
            // before any licence exists, when IsPromo cannot yet be true.
            get { return Array.IndexOf(XyLicense.PromoProducts, Product) >= 0; }
        }

        private static string U(DateTime d) {
            // Fixed ISO-like UTC format with a Z suffix, which GetTime can parse back without
            // losing anything beyond seconds.
            return d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Returns null for a missing key, a non-string value or unparsable text; AssumeUniversal
        /// plus AdjustToUniversal makes a string without an offset read as UTC.
        /// </summary>
        private DateTime? GetTime(string k) {
            object v;
            if (!state.TryGetValue(k, out v) || !(v is string)) { return null; }
            DateTime t;
            if (DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) {
                return t;
            }
            return null;
        }

        private void SetTime(string k, DateTime d) {
            state[k] = U(d);
        }

        private string GetStr(string k) {
            object v;
            if (!state.TryGetValue(k, out v)) { return null; }
            return v as string;
        }

        internal void LoadState() {
            try {
                if (File.Exists(StatePath)) {
                    // A file that does not parse to a JSON object leaves the current dictionary in
                    // place; an exception while reading or parsing resets it to empty.
                    Dictionary<string, object> loaded = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(StatePath, Encoding.UTF8)) as Dictionary<string, object>;
                    if (loaded != null) { state = loaded; }
                }
            } catch (Exception ex) {
                Log(ex);
                state = new Dictionary<string, object>();
            }
            // firstSeen is written only once, on the first load that lacks it; it persists with
            // the next SaveState and feeds Decide's offline grace before any licence arrives.
            if (!GetTime("firstSeen").HasValue) {
                SetTime("firstSeen", DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Errors are logged and ignored, so the in-memory state stays current even when the file
        /// cannot be written.
        /// </summary>
        private void SaveState() {
            try {
                WriteAtomic(StatePath, new JavaScriptSerializer().Serialize(state));
            } catch (Exception ex) {
                Log(ex);
            }
        }

        private static void WriteAtomic(string path, string text) {
            // The text goes to a sibling .tmp file first, so a crash midway never leaves a
            // half-written licence or state file; File.Replace swaps an existing file and Move is
            // used for the first write.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) {
                File.Replace(tmp, path, null);
                return;
            }
            File.Move(tmp, path);
        }

        /// <summary>
        /// Must run on the UI thread after ui has a window handle, since CheckAsync posts its
        /// result back through BeginInvoke and the Forms timer ticks on this thread.
        /// </summary>
        public void Start() {
            LoadState();
            Evaluate();
            CheckAsync(null);
            timer = new System.Windows.Forms.Timer();
            // The timer ticks hourly and re-evaluates each time, but it only contacts the server
            // when the last attempt is 6 or more hours old; a tick 5.9 hours after lastTry
            // therefore only re-evaluates.
            timer.Interval = 3600000;
            timer.Tick += delegate(object sender, EventArgs e) {
                Evaluate();
                DateTime? lastTry = GetTime("lastTry");
                if (!lastTry.HasValue || (DateTime.UtcNow - lastTry.Value).TotalHours >= 6) {
                    CheckAsync(null);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Passes the wall clock, the last time seen and the last server time to
        /// LicRules.EffectiveNow; the self-test expects a clock set back below lastSeen to yield
        /// lastSeen, so rolling the clock back cannot extend a trial.
        /// </summary>
        public DateTime NowUtc() {
            DateTime now = DateTime.UtcNow;
            DateTime? lastSeen = GetTime("lastSeen");
            DateTime? serverTime = GetTime("serverTime");
            return LicRules.EffectiveNow(now, lastSeen ?? DateTime.MinValue, serverTime ?? DateTime.MinValue);
        }

        public void Evaluate() {
            // Payload is cleared first, so a missing, unreadable or rejected licence file always
            // leaves Kind null for Decide.
            Payload = null;
            try {
                if (File.Exists(LicPath)) {
                    string why;
                    // Verification is against the built-in Keys, this product and both machine
                    // ids; a file that fails is deleted, so a licence copied from another machine
                    // is removed on the next Evaluate.
                    Payload = XyLicense.Check(File.ReadAllText(LicPath, Encoding.ASCII), Keys, Product, Id.HardwareId, Id.SystemId, out why);
                    if (Payload == null) {
                        Log(new Exception("授權檔驗不過，已刪除：" + why));
                        try { File.Delete(LicPath); } catch { }
                    }
                }
            } catch (Exception ex) {
                Log(ex);
                Payload = null;
            }
            // now is the clamped effective time, and storing it back as lastSeen is what makes the
            // rollback guard persist across restarts.
            DateTime now = NowUtc();
            SetTime("lastSeen", now);
            SaveState();
            DateTime? expires = null;
            DateTime parsed;
            // Only a date exactly in yyyy-MM-dd form counts; anything else leaves expires null,
            // which the self-test expects Decide to treat as no end date for plan kinds.
            if (P("expires") != null && DateTime.TryParseExact(P("expires"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) {
                expires = parsed;
            }
            int days;
            DateTime? firstSeen = GetTime("firstSeen");
            // Server blocks from state override the licence file, and lastOk drives the offline
            // limit; when firstSeen is missing, now is used in its place.
            Mode = LicRules.Decide(Kind, expires, GetStr("blocked"), now, GetTime("lastOk"), firstSeen ?? now, out days);
            DaysLeft = days;
            // The delegate is copied before the null check so that a handler removed between the
            // check and the call cannot cause a null reference.
            EventHandler changed = Changed;
            if (changed != null) {
                changed(this, EventArgs.Empty);
            }
        }

        public void CheckAsync(Action<string> done) {
            // If a check is already running the call returns at once and done is never called, so
            // callers must not wait on it.
            if (Interlocked.Exchange(ref checking, 1) == 1) { return; }
            // Id, version and product are copied into locals so the worker thread does not read
            // fields of this instance.
            XyIdentity id = Id;
            string ver = appVer;
            string product = Product;
            ThreadPool.QueueUserWorkItem(delegate(object unused) {
                LicFetch r = Fetch(id, product, ver);
                try {
                    // Apply runs on the UI thread, and the busy flag is cleared before it, so the
                    // Changed that Apply raises shows the result, not the check in progress.
                    ui.BeginInvoke(new MethodInvoker(delegate {
                        Interlocked.Exchange(ref checking, 0);
                        string msg = Apply(r);
                        if (done != null) { done(msg); }
                    }));
                } catch {
                    // If BeginInvoke fails, for example when the control has no handle, the flag
                    // is still cleared so later checks can run, but done is never called.
                    Interlocked.Exchange(ref checking, 0);
                }
            });
        }

        /// <summary>
        /// Never throws: every failure becomes Error text, and Reached is set only when the reply
        /// parses as a JSON object, so Apply can tell a server answer from a network failure.
        /// </summary>
        private static LicFetch Fetch(XyIdentity id, string product, string appVer) {
            LicFetch r = new LicFetch();
            try {
                // Adds TLS 1.2 to the process-wide protocol set, which .NET Framework 4.5 does not
                // enable by default for HTTPS.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Dictionary<string, object> req = new Dictionary<string, object>();
                req["product"] = product;
                req["hw"] = id.HardwareId;
                req["sys"] = id.SystemId;
                req["weak"] = id.Weak;
                req["app_ver"] = appVer;
                // Sent as a fixed number alongside the machine and app details; the server reads
                // it.
                req["lic_rules"] = 3;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(req));
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.Timeout = 8000;
                http.ReadWriteTimeout = 8000;
                http.UserAgent = "Quarolix-" + product + "/" + appVer;
                http.ContentLength = body.Length;
                using (Stream s = http.GetRequestStream()) {
                    s.Write(body, 0, body.Length);
                }
                string text;
                try {
                    using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse()) {
                        text = ReadAll(resp);
                    }
                } catch (WebException wex) {
                    HttpWebResponse errResp = wex.Response as HttpWebResponse;
                    if (errResp == null) {
                        r.Error = "連不上授權伺服器（" + wex.Status + "）";
                        return r;
                    }
                    using (errResp) {
                        text = ReadAll(errResp);
                    }
                }
                Dictionary<string, object> json = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (json == null) {
                    r.Error = "授權伺服器的回應看不懂";
                    return r;
                }
                r.Reached = true;
                // Missing or non-string fields become empty strings, so Apply can compare Status
                // and Blob without null checks.
                r.Status = (json.ContainsKey("status") ? json["status"] as string : null) ?? "";
                r.Blob = (json.ContainsKey("license") ? json["license"] as string : null) ?? "";
                if (json.ContainsKey("error")) {
                    r.Error = json["error"] as string ?? "";
                }
                Dictionary<string, object> shop = json.ContainsKey("shop") ? json["shop"] as Dictionary<string, object> : null;
                if (shop != null) {
                    object v;
                    if (shop.TryGetValue("url", out v)) { r.ShopUrl = v as string ?? ""; }
                    if (shop.TryGetValue("text", out v)) { r.ShopText = v as string ?? ""; }
                }
                DateTime serverTime;
                // server_time is kept only when it parses, and is read as UTC when it has no
                // offset; otherwise ServerUtc keeps its default, which Apply treats as absent
                // through the MinValue check.
                if (json.ContainsKey("server_time") && json["server_time"] is string
                    && DateTime.TryParse((string)json["server_time"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverTime)) {
                    r.ServerUtc = serverTime;
                }
            } catch (Exception ex) {
                // Also catches a bad JSON body or a failed connection, so a thrown parser error
                // still reports Reached false.
                r.Error = "連不上授權伺服器：" + ex.Message;
            }
            return r;
        }

        public bool CanSelfRebind {
            // Only a Full licence is offered the self-service rebind; the self-test checks that
            // Plan is refused.
            get { return Mode == LicMode.Full; }
        }

        /// <summary>
        /// Unlike CheckAsync there is no busy flag, so repeated calls start parallel requests; done
        /// runs on the UI thread and is silently skipped if BeginInvoke fails.
        /// </summary>
        public void RebindKeyAsync(Action<RebindKeyResult> done) {
            XyIdentity id = Id;
            string ver = appVer;
            string product = Product;
            ThreadPool.QueueUserWorkItem(delegate(object unused) {
                RebindKeyResult r = FetchRebindKey(id, product, ver, RebindKeyUrl, 10000);
                try {
                    ui.BeginInvoke(new MethodInvoker(delegate {
                        if (done != null) { done(r); }
                    }));
                } catch { }
            });
        }

        // 換綁密碼：XXXX-XXXX-XXXX-XXXX，不含容易看錯的 0 O 1 I L
        internal static bool RebindKeyOk(string k) {
            // Expects 19 characters: dashes at positions 4, 9 and 14 and an allowed letter or
            // digit everywhere else, so "ABCD-EFGH-JKMN-PQRS" passes, while a trailing '0' or a
            // key without dashes fails.
            if (k == null || k.Length != 19) { return false; }
            for (int i = 0; i < 19; i = i + 1) {
                if (i == 4 || i == 9 || i == 14) {
                    if (k[i] != '-') { return false; }
                } else if ("23456789ABCDEFGHJKMNPQRSTUVWXYZ".IndexOf(k[i]) < 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shares Fetch's request shape but takes the URL and timeout as parameters, which lets the
        /// self-test aim it at a closed local port with a short timeout.
        /// </summary>
        internal static RebindKeyResult FetchRebindKey(XyIdentity id, string product, string appVer, string url, int timeoutMs) {
            RebindKeyResult r = new RebindKeyResult();
            try {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Dictionary<string, object> req = new Dictionary<string, object>();
                req["product"] = product;
                req["hw"] = id.HardwareId;
                req["sys"] = id.SystemId;
                req["weak"] = id.Weak;
                req["app_ver"] = appVer;
                req["lic_rules"] = 3;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(req));
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.Timeout = timeoutMs;
                http.ReadWriteTimeout = timeoutMs;
                http.UserAgent = "Quarolix-" + product + "/" + appVer;
                http.ContentLength = body.Length;
                using (Stream s = http.GetRequestStream()) {
                    s.Write(body, 0, body.Length);
                }
                string text;
                try {
                    using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse()) {
                        text = ReadAll(resp);
                    }
                } catch (WebException wex) {
                    HttpWebResponse errResp = wex.Response as HttpWebResponse;
                    if (errResp == null) {
                        r.Message = "連不上授權伺服器（" + wex.Status + "），請連上網路再試";
                        return r;
                    }
                    using (errResp) {
                        text = ReadAll(errResp);
                    }
                }
                Dictionary<string, object> json = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (json == null) {
                    r.Message = "授權伺服器的回應看不懂，請稍後再試或 LINE 聯絡我們";
                    return r;
                }
                object v;
                string message = json.TryGetValue("message", out v) ? (v as string ?? "") : "";
                // Server messages are cut to 200 characters before display.
                r.Message = message.Length > 200 ? message.Substring(0, 200) : message;
                string link = json.TryGetValue("url", out v) ? v as string : null;
                // Only an https link of 300 characters or fewer is copied in; anything else leaves
                // Url as the result object already had it.
                if (link != null && link.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && link.Length <= 300) {
                    r.Url = link;
                }
                // ok must be a real JSON true; a string "true" or a number counts as false.
                bool ok = json.TryGetValue("ok", out v) && v is bool && (bool)v;
                string key = json.TryGetValue("key", out v) ? v as string : null;
                // A key is returned only when ok is true and it passes RebindKeyOk; a malformed
                // key is never handed to the caller and gets its own message.
                if (ok && RebindKeyOk(key)) {
                    r.Ok = true;
                    r.Key = key;
                } else if (ok) {
                    r.Message = "伺服器給的換綁密碼格式不對，請 LINE 聯絡我們";
                } else if (r.Message == "") {
                    r.Message = "沒有拿到換綁密碼，請 LINE 聯絡我們";
                }
            } catch (Exception ex) {
                r.Message = "連不上授權伺服器（" + ex.Message + "），請連上網路再試";
            }
            return r;
        }

        /// <summary>
        /// Bodies are always decoded as UTF-8, whatever charset the response declares.
        /// </summary>
        private static string ReadAll(HttpWebResponse rs) {
            using (StreamReader reader = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// lastTry is stamped for failed attempts too, so the timer's six-hour spacing counts from
        /// the last attempt, not from the last success.
        /// </summary>
        public string Apply(LicFetch r) {
            SetTime("lastTry", DateTime.UtcNow);
            string msg;
            // On a failed connection nothing else in state changes, so a revoked or suspended
            // block survives going offline, as the self-test checks.
            if (!r.Reached) {
                msg = r.Error;
            } else {
                // The server time replaces both serverTime and lastSeen, which pulls a lastSeen
                // pushed into the future by a forward-set clock back to real time.
                if (r.ServerUtc != DateTime.MinValue) {
                    SetTime("serverTime", r.ServerUtc);
                    SetTime("lastSeen", r.ServerUtc);
                }
                // Only https links up to 300 characters are stored, so a file: or http link from
                // the reply is ignored and the previous value stays.
                if (r.ShopUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && r.ShopUrl.Length <= 300) {
                    state["shopUrl"] = r.ShopUrl;
                }
                // An empty text never overwrites a stored one, and text longer than 40 characters
                // is ignored.
                if (r.ShopText != "" && r.ShopText.Length <= 40) {
                    state["shopText"] = r.ShopText;
                }
                if (r.Status == "ok") {
                    string why;
                    // The blob is saved only after it verifies for this machine; an ok reply with
                    // a blob that fails leaves the old licence file in place.
                    if (XyLicense.Check(r.Blob, Keys, Product, Id.HardwareId, Id.SystemId, out why) != null) {
                        try {
                            WriteAtomic(LicPath, r.Blob);
                        } catch (Exception ex) {
                            Log(ex);
                        }
                        // lastOk is what the offline limit counts from, and removing blocked lifts
                        // an earlier suspension or revocation.
                        SetTime("lastOk", DateTime.UtcNow);
                        state.Remove("blocked");
                        msg = "已確認授權";
                    } else {
                        msg = "伺服器給的授權驗不過（" + why + "），請與我們聯絡";
                    }
                } else if (r.Status == "suspended") {
                    state["blocked"] = "suspended";
                    // A suspension also refreshes lastOk, so the mode stays Suspended instead of
                    // turning into OfflineTooLong.
                    SetTime("lastOk", DateTime.UtcNow);
                    msg = "這份授權目前暫停使用";
                } else if (r.Status == "revoked") {
                    state["blocked"] = "revoked";
                    // Revocation deletes the local licence file, so even after the block clears a
                    // new licence must be fetched or imported.
                    try { File.Delete(LicPath); } catch { }
                    msg = "這份授權已停止使用";
                } else if (r.Status == "none") {
                    msg = "伺服器上沒有這台電腦的授權";
                } else {
                    // Unknown statuses show the server's error when there is one, otherwise the
                    // raw status.
                    msg = "授權伺服器回報：" + (r.Error == "" ? r.Status : r.Error);
                }
            }
            LastMessage = msg;
            // State is saved before Evaluate, which also saves after stamping lastSeen; Evaluate's
            // NowUtc reads the serverTime set above, so this order matters.
            SaveState();
            Evaluate();
            return msg;
        }

        /// <summary>
        /// Returns an empty string on success and a readable reason otherwise; the blob is trimmed
        /// of surrounding whitespace and verified before anything is written.
        /// </summary>
        public string Import(string path) {
            string blob;
            try {
                blob = File.ReadAllText(path, Encoding.ASCII).Trim();
            } catch (Exception ex) {
                return "讀不到檔案：" + ex.Message;
            }
            string why;
            Dictionary<string, object> payload = XyLicense.Check(blob, Keys, Product, Id.HardwareId, Id.SystemId, out why);
            if (payload == null) {
                return "這個授權檔不能用在這台電腦（" + why + "）";
            }
            try {
                WriteAtomic(LicPath, blob);
            } catch (Exception ex) {
                return "存不進去：" + ex.Message;
            }
            // A manual import counts as a fresh confirmation: the offline clock restarts and any
            // server block is cleared until the next check says otherwise.
            SetTime("lastOk", DateTime.UtcNow);
            state.Remove("blocked");
            SaveState();
            Evaluate();
            return "";
        }

        /// <summary>
        /// Returns true at most once per calendar day, and only for a trial or a dated plan with 5
        /// or fewer days left; the day is taken from LicRules.TwDate and saved as lastNag before
        /// returning.
        /// </summary>
        public bool ShouldNagToday() {
            bool counting = Mode == LicMode.Trial || (Mode == LicMode.Plan && ExpiresText != "");
            if (!counting || DaysLeft > 5) { return false; }
            string today = LicRules.TwDate(DateTime.UtcNow).ToString("yyyy-MM-dd");
            if (GetStr("lastNag") == today) { return false; }
            state["lastNag"] = today;
            SaveState();
            return true;
        }

        public string ShortStatus() {
            // Promo cases are tested before the switch because a promo is a Trial or Expired mode
            // that needs its own wording.
            if (IsPromo && Mode == LicMode.Trial) {
                if (DaysLeft > 0) {
                    return "限時免費，還剩 " + DaysLeft + " 天";
                }
                return "限時免費今天到期";
            }
            if (IsPromo && Mode == LicMode.Expired) {
                return "⚠ 限時免費一年已到期 — 請洽授權";
            }
            // Before any licence exists IsPromo cannot be true, so products flagged as promo use
            // the product flag for the pending text.
            if (PromoProduct && Mode == LicMode.Pending) {
                return Checking ? "授權：連線確認中…" : "授權：尚未登記";
            }
            switch (Mode) {
            case LicMode.Pending:
                return Checking ? "授權：連線確認中…" : "授權：尚未啟用試用";
            case LicMode.Trial:
                return (DaysLeft <= 0 ? "試用今天到期" : "試用中，還剩 " + DaysLeft + " 天") + "（購買買斷版）";
            case LicMode.Gift:
                return "授權：重灌優待版";
            case LicMode.Full:
                return "授權：買斷版" + (ToName != "" ? "（" + ToName + "）" : "");
            case LicMode.Expired:
                return "⚠ 試用已到期 — 購買買斷版";
            case LicMode.Suspended:
                return "⚠ 授權已暫停 — 請與我們聯絡";
            case LicMode.Revoked:
                return "⚠ 授權已停止使用";
            case LicMode.OfflineTooLong:
                return "⚠ 太久沒連上授權伺服器";
            case LicMode.Plan:
                return "授權：" + PlanLabel + (ExpiresText != "" ? "（到 " + ExpiresText + "）" : "");
            case LicMode.PlanExpired:
                return "⚠ 授權已到期 — 請與我們聯絡續約";
            // The default also covers NeedOnline, the one mode without its own case.
            default:
                return "⚠ 需要連網啟用試用";
            }
        }

        /// <summary>
        /// Follows the same order as ShortStatus (promo trial, promo expired, promo product
        /// pending, then Mode), but gives the shorter wording for the dialog title line.
        /// </summary>
        public string Headline() {
            if (IsPromo && Mode == LicMode.Trial) {
                if (DaysLeft > 0) {
                    return "限時免費，還剩 " + DaysLeft + " 天";
                }
                return "限時免費今天到期";
            }
            if (IsPromo && Mode == LicMode.Expired) {
                return "限時免費一年已到期";
            }
            if (PromoProduct && Mode == LicMode.Pending) {
                return "正在連網登記";
            }
            switch (Mode) {
            case LicMode.Pending:
                return "正在啟用試用";
            case LicMode.Trial:
                if (DaysLeft > 0) {
                    return "試用中，還剩 " + DaysLeft + " 天";
                }
                return "試用今天到期";
            case LicMode.Gift:
                return "重灌優待版";
            case LicMode.Full:
                return "買斷版";
            case LicMode.Expired:
                return "試用期已結束";
            case LicMode.Suspended:
                return "授權目前暫停使用";
            case LicMode.Revoked:
                return "授權已停止使用";
            case LicMode.OfflineTooLong:
                return "需要連網確認授權";
            case LicMode.Plan:
                return PlanLabel;
            case LicMode.PlanExpired:
                return "授權已到期";
            default:
                return "需要連網啟用試用";
            }
        }

        /// <summary>
        /// buy combines a fixed sentence with ShopText, so plan wording from the server appears in
        /// the Trial and Expired bodies without a client update.
        /// </summary>
        public string Body() {
            string buy = "購買買斷版：綁定這台電腦，重灌 Windows 之後仍然可以使用。\n" + ShopText + "（見下方連結）。";
            if (IsPromo && Mode == LicMode.Trial) {
                return "這套軟體目前限時免費：這台電腦可以完整使用到 " + ExpiresText + "（一年），不會自動扣款。\n到期後想繼續用，再購買授權即可。";
            }
            if (IsPromo && Mode == LicMode.Expired) {
                return "這台電腦的限時免費一年已在 " + ExpiresText + " 到期。\n" + buy + "\n付款後按「重新檢查」就會生效。";
            }
            // Promo products get their own first-use text for both Pending and NeedOnline; other
            // modes fall through to the switch.
            if (PromoProduct) {
                if (Mode == LicMode.Pending || Mode == LicMode.NeedOnline) {
                    return "第一次使用要連網登記這台電腦（限時免費期間可以用一年）。\n"
                        + (Mode == LicMode.Pending ? "連不上網路的話可以先用 3 天。" : "請連上網路後按「重新檢查」。");
                }
            }
            switch (Mode) {
            case LicMode.Pending:
                return "第一次使用會向授權伺服器登記 30 天試用。\n連不上網路的話可以先用 3 天。";
            case LicMode.Trial:
                return (ExpiresText != "" ? "試用到 " + ExpiresText + "，" : "") + "試用期間所有功能都可以用。\n" + buy;
            case LicMode.Gift:
                return "這是示範服務社重灌服務的優待授權，這一次安裝的 Windows 有效。\n" + (ToName != "" ? "授權給：" + ToName + "\n" : "") + "授權編號：" + LicId;
            case LicMode.Full:
                return (ToName != "" ? "授權給：" + ToName + "\n" : "") + "授權編號：" + LicId + "\n綁定這台電腦，重灌 Windows 之後仍然可以使用。";
            case LicMode.Expired:
                return buy + "\n付款後按「重新檢查」就會生效。";
            case LicMode.Suspended:
                return "這份授權目前已暫停使用，請與我們聯絡。";
            case LicMode.Revoked:
                return "這份授權已移到其他電腦，或已停止使用。\n需要的話請與我們聯絡。";
            case LicMode.OfflineTooLong:
                return "已經 14 天沒有連上授權伺服器。\n請連上網路後按「重新檢查」。";
            case LicMode.Plan:
                return (ToName != "" ? "授權給：" + ToName + "\n" : "") + "授權編號：" + LicId
                    + (ExpiresText != "" ? "\n有效期限到 " + ExpiresText + "（還剩 " + DaysLeft + " 天）" : "");
            case LicMode.PlanExpired:
                return "「" + PlanLabel + "」已在 " + ExpiresText + " 到期。\n續約後按「重新檢查」就會生效。";
            default:
                return "需要連上網路才能啟用 30 天試用。\n請連上網路後按「重新檢查」。";
            }
        }

        // 指令列檢查：用暫存資料夾實際連一次伺服器，把結果寫到 outFile
        public static int CliCheck(string outFile, string product, string appName) {
            // Runs one real server check against a throwaway folder, so the installed licence and
            // state files are never read or changed, then writes a plain-text report to outFile.
            StringBuilder sb = new StringBuilder();
            string tmpDir = Path.Combine(Path.GetTempPath(), "XyLicCheck_" + product + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmpDir);
            int exitCode = 1;
            try {
                using (Form form = new Form()) {
                    // Reading Handle creates the form's window handle, which Control.BeginInvoke
                    // needs; Apply here is called directly on this thread.
                    IntPtr handle = form.Handle;
                    LicenseGate gate = new LicenseGate(form, product, appName, "licensecheck", "", tmpDir);
                    gate.LoadState();
                    sb.AppendLine("申請碼      " + gate.Id.Code + "（來源 " + gate.Id.Source + "，weak " + gate.Id.Weak + "，系統碟 " + (gate.Id.Disk == "" ? "讀不到" : gate.Id.Disk) + "）");
                    LicFetch f = Fetch(gate.Id, product, "licensecheck");
                    sb.AppendLine("連到伺服器  " + f.Reached + "\u3000status=" + f.Status + "\u3000server_time=" + (f.ServerUtc == DateTime.MinValue ? "-" : U(f.ServerUtc)) + (f.Error != "" ? "\u3000error=" + f.Error : ""));
                    string applied = gate.Apply(f);
                    sb.AppendLine("套用結果    " + applied);
                    sb.AppendLine("狀態        " + gate.Mode + "\u3000剩 " + gate.DaysLeft + " 天\u3000受限=" + gate.Locked);
                    sb.AppendLine("種類／編號  " + (gate.Kind ?? "-") + "／" + (gate.LicId == "" ? "-" : gate.LicId) + "\u3000到期 " + (gate.ExpiresText == "" ? "-" : gate.ExpiresText));
                    sb.AppendLine("顯示文字    " + gate.ShortStatus());
                    // The exit code is 0 only when the server answered; what status it gave does
                    // not matter.
                    exitCode = f.Reached ? 0 : 1;
                }
            } catch (Exception ex) {
                sb.AppendLine("EXCEPTION " + ex);
            } finally {
                // The temporary folder is removed even on exceptions, and the report is still
                // written afterwards.
                try { Directory.Delete(tmpDir, true); } catch { }
            }
            try {
                // The report is written as UTF-8 with a byte-order mark so the Chinese text shows
                // correctly in Windows tools.
                File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(true));
            } catch { }
            return exitCode;
        }

        /// <summary>
        /// check receives a pass flag and a description for each case; the first group calls
        /// LicRules directly with fixed UTC times, and later groups drive a real LicenseGate in a
        /// temporary folder.
        /// </summary>
        public static void RunSelfTest(Action<bool, string> check, string product) {
            // trialEnd is an unspecified-kind date; the expected results treat 16:00 UTC on the
            // end day as the start of the next day, which matches a UTC+8 day boundary.
            DateTime start = new DateTime(2026, 10, 17, 4, 0, 0, DateTimeKind.Utc);
            DateTime trialEnd = new DateTime(2026, 11, 16);
            int days;
            check(LicRules.Decide("trial", trialEnd, null, start, start, start, out days) == LicMode.Trial && days == 30,
                "授權：試用第一天剩 30 天");
            check(LicRules.Decide("trial", trialEnd, null, new DateTime(2026, 11, 16, 15, 0, 0, DateTimeKind.Utc), null, start, out days) == LicMode.Trial && days == 0,
                "授權：到期日當天（台灣 11/16 23:00）仍是試用（今天到期）");
            check(LicRules.Decide("trial", trialEnd, null, new DateTime(2026, 11, 16, 16, 0, 0, DateTimeKind.Utc), null, start, out days) == LicMode.Expired,
                "授權：台灣 11/17 00:00 起試用到期");
            check(LicRules.Decide("full", null, null, start.AddDays(14), start, start, out days) == LicMode.Full,
                "授權：買斷版 14 天沒連線仍可用");
            // 14 days offline is still allowed and 14.1 days is not, which pins the offline limit
            // exactly at 14 days after lastOk.
            check(LicRules.Decide("full", null, null, start.AddDays(14.1), start, start, out days) == LicMode.OfflineTooLong,
                "授權：買斷版超過 14 天沒連線 → 受限");
            check(LicRules.Decide("gift", null, null, start, start, start, out days) == LicMode.Gift,
                "授權：重灌優待版");
            DateTime yearEnd = new DateTime(2027, 10, 17);
            check(LicRules.Decide("yearly", yearEnd, null, start, start, start, out days) == LicMode.Plan && days > 360,
                "授權（向前相容）：不認得的新種類＝正式方案，照到期日倒數");
            check(LicRules.Decide("yearly", null, null, start, start, start, out days) == LicMode.Plan,
                "授權（向前相容）：新種類沒有到期日＝永久");
            check(LicRules.Decide("yearly", yearEnd, null, new DateTime(2027, 10, 17, 16, 0, 0, DateTimeKind.Utc), new DateTime(2027, 10, 17, 0, 0, 0, DateTimeKind.Utc), start, out days) == LicMode.PlanExpired
                    && LicRules.IsLocked(LicMode.PlanExpired),
                "授權（向前相容）：新種類過了到期日 → 受限");
            check(LicRules.Decide("yearly", yearEnd, null, start.AddDays(15), start, start, out days) == LicMode.OfflineTooLong,
                "授權（向前相容）：新種類一樣要定期連線（14 天）");
            check(LicRules.Decide("full", null, null, start, null, start, out days) == LicMode.OfflineTooLong,
                "授權：買斷版從沒確認過 → 受限");
            check(LicRules.Decide("full", null, "suspended", start, start, start, out days) == LicMode.Suspended
                    && LicRules.Decide("full", null, "revoked", start, start, start, out days) == LicMode.Revoked,
                "授權：暫停、撤銷優先於授權檔");
            // With no licence at all, 2 days after firstSeen is still Pending, and 3.1 days is
            // NeedOnline.
            check(LicRules.Decide(null, null, null, start.AddDays(2), null, start, out days) == LicMode.Pending
                    && LicRules.Decide(null, null, null, start.AddDays(3.1), null, start, out days) == LicMode.NeedOnline,
                "授權：從沒拿到授權時離線寬限 3 天");
            // With lastSeen ahead of the wall clock the result is lastSeen, and with the wall
            // clock ahead it is the wall clock.
            check(LicRules.EffectiveNow(start, start.AddDays(5), start.AddDays(2)) == start.AddDays(5)
                    && LicRules.EffectiveNow(start.AddDays(9), start.AddDays(5), start.AddDays(2)) == start.AddDays(9),
                "授權：時鐘往回調時以「上次見到的時間」為準");

            bool lockOk = true;
            LicMode[] lockedModes = new LicMode[] { LicMode.Expired, LicMode.Suspended, LicMode.Revoked, LicMode.OfflineTooLong, LicMode.NeedOnline };
            foreach (LicMode m in lockedModes) {
                if (!LicRules.IsLocked(m)) { lockOk = false; }
            }
            LicMode[] openModes = new LicMode[] { LicMode.Pending, LicMode.Trial, LicMode.Gift, LicMode.Full };
            foreach (LicMode m in openModes) {
                if (LicRules.IsLocked(m)) { lockOk = false; }
            }
            check(lockOk, "授權：哪些狀態受限");
            // Each built-in key string is 64 hex digits, so Hex yields 32 bytes, which is what
            // this case asserts.
            check(Keys["main"].Length == 32 && Keys["trial"].Length == 32, "授權：內建兩把公鑰");

            XyIdentity first = XyMachine.Identity(product);
            XyIdentity second = XyMachine.Identity(product);
            // Computing the identity twice must give the same hardware id, and both ids are
            // expected as 64-character strings.
            check(first.HardwareId.Length == 64 && first.SystemId.Length == 64 && first.HardwareId == second.HardwareId && first.Code.Length == 12,
                "授權：本機硬體碼算得出來而且穩定（來源 " + first.Source + "）");

            string dir = Path.Combine(Path.GetTempPath(), "XyLicTest_" + product + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try {
                using (Form form = new Form()) {
                    IntPtr handle = form.Handle;
                    LicenseGate gate = new LicenseGate(form, product, "test", "test", "受限說明", dir);
                    gate.LoadState();
                    gate.Evaluate();
                    // A fresh folder with no licence file and a new firstSeen must start open, in
                    // Pending.
                    check(gate.Mode == LicMode.Pending && !gate.Locked, "授權：第一次啟動、還沒連線 → 可以先用");

                    string badLic = Path.Combine(dir, "bad.lic");
                    File.WriteAllText(badLic, "not-a-license");
                    // An invalid import must return a reason and must not create the licence file.
                    check(gate.Import(badLic) != "" && !File.Exists(gate.LicPath), "授權：亂寫的授權檔匯入會被拒絕");

                    LicFetch revoked = new LicFetch();
                    revoked.Reached = true;
                    revoked.Status = "revoked";
                    gate.Apply(revoked);
                    check(gate.Mode == LicMode.Revoked && gate.Locked, "授權：伺服器說撤銷 → 受限");

                    LicFetch offline = new LicFetch();
                    offline.Error = "連不上";
                    gate.Apply(offline);
                    // A failed check after revocation keeps the block, since Apply changes nothing
                    // but lastTry when Reached is false.
                    check(gate.Mode == LicMode.Revoked, "授權：連不上時維持原狀（不會因為斷網就解除撤銷）");
                    check(File.Exists(gate.StatePath), "授權：狀態檔有寫出來");
                    check(gate.ShopUrl == DefaultShopUrl && gate.ShopText == DefaultShopText, "授權：還沒收到伺服器的方案連結時用預設（官網）");

                    LicFetch withShop = new LicFetch();
                    withShop.Reached = true;
                    withShop.Status = "none";
                    withShop.ShopUrl = "https://vendor.example/plans";
                    withShop.ShopText = "年約與買斷方案";
                    gate.Apply(withShop);
                    check(gate.ShopUrl == "https://vendor.example/plans" && gate.ShopText == "年約與買斷方案", "授權：伺服器給的方案連結與文字會記下來（改價錢不必更新客戶端）");

                    LicFetch badShop = new LicFetch();
                    badShop.Reached = true;
                    badShop.Status = "none";
                    badShop.ShopUrl = "file:///C:/Windows/System32/calc.exe";
                    gate.Apply(badShop);
                    // A file: link is rejected by Apply's https check, so the earlier accepted
                    // link remains.
                    check(gate.ShopUrl == "https://vendor.example/plans", "授權：不是 https 的網址不收（不會被拿去開本機檔案）");

                    bool textOk = true;
                    // Every mode's texts are searched for fixed price and gift wording; prices
                    // must come only from ShopText.
                    foreach (LicMode m in Enum.GetValues(typeof(LicMode))) {
                        gate.Mode = m;
                        string all = gate.Headline() + gate.Body() + gate.ShortStatus();
                        if (all.Contains("800") || all.Contains("元") || all.Contains("附贈")) {
                            textOk = false;
                        }
                    }
                    gate.Mode = LicMode.Gift;
                    check(textOk && gate.Headline() == "重灌優待版", "授權：每一種狀態的文字都不寫死價格、名稱已改「重灌優待版」");

                    // Pushing lastSeen 60 days ahead simulates a clock set forward and back; an
                    // offline Apply must keep NowUtc in the future, and a later server time must
                    // bring it back.
                    gate.SetTime("lastSeen", DateTime.UtcNow.AddDays(60));
                    gate.SaveState();
                    LicFetch stillOffline = new LicFetch();
                    stillOffline.Error = "連不上";
                    gate.Apply(stillOffline);
                    check(gate.NowUtc() > DateTime.UtcNow.AddDays(59), "授權：時鐘調到未來又調回來、還沒連線 → 仍以見過的最晚時間為準");

                    LicFetch withTime = new LicFetch();
                    withTime.Reached = true;
                    withTime.Status = "none";
                    withTime.ServerUtc = DateTime.UtcNow;
                    gate.Apply(withTime);
                    check(gate.NowUtc() < DateTime.UtcNow.AddMinutes(5), "授權：一連上伺服器就改以伺服器時間為準（不會卡在未來）");

                    gate.Mode = LicMode.Full;
                    bool fullCanRebind = gate.CanSelfRebind;
                    gate.Mode = LicMode.Plan;
                    check(fullCanRebind && !gate.CanSelfRebind, "授權：只有買斷版顯示「我要換電腦」");

                    check(RebindKeyOk("ABCD-EFGH-JKMN-PQRS") && !RebindKeyOk("ABCD-EFGH-JKMN-PQR0") && !RebindKeyOk("ABCDEFGHJKMNPQRS") && !RebindKeyOk(null),
                        "授權：換綁密碼格式檢查（XXXX-XXXX-XXXX-XXXX，不含 0 O 1 I L）");

                    // Port 1 on the loopback address is expected to refuse the connection, so the
                    // call must fail within the short timeout without returning a key.
                    RebindKeyResult unreachable = FetchRebindKey(gate.Id, product, "test", "https://127.0.0.1:1/x", 2000);
                    check(!unreachable.Ok && unreachable.Key == "" && unreachable.Message.Contains("連不上") && unreachable.Url == RebindPageUrl,
                        "授權：連不上時不會拿到密碼，說明請連網再試");

                    RebindKeyResult sample = new RebindKeyResult();
                    sample.Ok = true;
                    sample.Key = "ABCD-EFGH-JKMN-PQRS";
                    sample.Message = "測試";
                    // The dialog is pumped once with DoEvents so it becomes visible before its
                    // controls are counted.
                    using (Form dialog = LicenseDialog.ShowRebindKey(null, sample, "測試", 1f)) {
                        Application.DoEvents();
                        bool shown = dialog.Visible && dialog.Controls.Count >= 6;
                        dialog.Close();
                        check(shown, "授權：換綁密碼視窗建得起來");
                    }
                }
            } finally {
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Two public verification keys, selected by name, are passed to XyLicense.Check for every
        /// licence verified here.
        /// </summary>
        public static readonly Dictionary<string, byte[]> Keys = new Dictionary<string, byte[]>() {
            { "main", Hex("c1710db7312b6f13a3993271ce7e4753f5431b860427205e8b98bca94c0ccad7") },
            { "trial", Hex("1e1ee228c60ceb30948b97c6ccd90dcc8f84e4d0b214568f4b6d08b05e24981a") }
        };
    }

    /// <summary>
    /// One licence server reply as Fetch read it; Apply reads every text field without null
    /// checks, and ServerUtc stays MinValue when the reply had no usable server_time.
    /// </summary>
    public sealed class LicFetch {
        public bool Reached;
        public string Status = "";
        public string Blob = "";
        public string Error = "";
        public string ShopUrl = "";
        public string ShopText = "";
        public DateTime ServerUtc = DateTime.MinValue;
    }

    /// <summary>
    /// One rebind-key reply; Key is set only when Ok, and Url keeps the built-in page unless the
    /// server gave an https link.
    /// </summary>
    public sealed class RebindKeyResult {
        public bool Ok;
        public string Key = "";
        public string Message = "";
        public string Url = LicenseGate.RebindPageUrl;
    }
}
