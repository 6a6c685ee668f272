/*
 * Builds a fixed-layout licence window from a LicenseGate. It shows a headline, a body, the locked
 * note, this computer's request code and purchase links, with buttons to recheck online, import a
 * licence file, run a caller-supplied action or request a transfer password. Every control is
 * placed by hand: each size is multiplied by the scale factor and stacked on a running y offset.
 * Repaint reads all changing text and visibility from the gate, and runs after each action and
 * whenever the gate raises Changed. Shot renders the same window off-screen to a PNG, and
 * ShowRebindKey builds the separate window that shows a transfer password.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Quarolix.License
{
    // 授權視窗：顯示授權狀態與申請碼，可重新檢查、匯入授權檔或產生換綁密碼。
    public sealed class LicenseDialog : Form
    {
        /// <summary>
        /// Static so that ShowFor can reuse a window that is still open instead of stacking new
        /// ones.
        /// </summary>
        static LicenseDialog open;            // 同一時間只開一個授權視窗

        readonly LicenseGate gate;
        readonly Action extraAction;
        readonly Label lblHead, lblBody, lblLocked, lblMsg;
        readonly Button btnCheck, btnImport, btnExtra, btnMove;
        readonly float scale;

        /// <summary>
        /// When a window is already open it is only refreshed and brought forward, and the gate,
        /// scale, text and action passed here are ignored.
        /// </summary>
        public static void ShowFor(LicenseGate gate, float scale, string extraText, Action extraAction)
        {
            if (open != null && !open.IsDisposed)
            {
                open.Repaint();
                open.Activate();
                return;
            }
            open = new LicenseDialog(gate, scale, extraText, extraAction);
            open.Show();
            open.Activate();
        }

        /// <summary>
        /// Controls are laid out top to bottom, and each block adds its height plus a small gap to
        /// y, so changing one height shifts everything below it. Every size is multiplied by s; for
        /// example, s = 1.5 gives a client width of 780 and padding of 30.
        /// </summary>
        LicenseDialog(LicenseGate gate, float s, string extraText, Action extraAction)
        {
            this.gate = gate; this.extraAction = extraAction;
            Text = gate.AppName + "　授權";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            TopMost = true; ShowInTaskbar = true;
            Font = new Font("Microsoft JhengHei UI", 10f);
            BackColor = Color.White;
            // If the icon can't be extracted, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            int W = (int)(520 * s), pad = (int)(20 * s);
            int y = pad;
            lblHead = new Label { Font = new Font(Font.FontFamily, 15f, FontStyle.Bold),
                Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(34 * s)) };
            Controls.Add(lblHead); y += (int)(40 * s);
            lblBody = new Label { Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(70 * s)) };
            Controls.Add(lblBody); y += (int)(74 * s);
            lblLocked = new Label { ForeColor = Color.FromArgb(150, 90, 0),
                Text = gate.LockedNote,
                Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(48 * s)) };
            Controls.Add(lblLocked); y += (int)(54 * s);

            // 申請碼
            var lblCode = new Label { Text = "這台電腦的申請碼", ForeColor = Color.DimGray,
                Bounds = new Rectangle(pad, y, (int)(140 * s), (int)(22 * s)) };
            Controls.Add(lblCode);
            var txt = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 15f, FontStyle.Bold), Text = gate.Id.Code, TabStop = false,
                Bounds = new Rectangle(pad + (int)(140 * s), y - (int)(4 * s), (int)(200 * s), (int)(30 * s)) };
            Controls.Add(txt);
            var btnCopy = new Button { Text = "複製", Bounds = new Rectangle(pad + (int)(350 * s), y - (int)(5 * s), (int)(70 * s), (int)(32 * s)) };
            // lblMsg is assigned further down the constructor, but the handler only reads it on a
            // click, after construction has finished. Clipboard failures are ignored.
            btnCopy.Click += delegate
            {
                try { Clipboard.SetText(gate.Id.Code); lblMsg.Text = "已複製申請碼"; } catch { }
            };
            Controls.Add(btnCopy);
            y += (int)(40 * s);

            var lnk = new LinkLabel { Text = gate.ShopText + "（點這裡開啟）", Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(24 * s)) };
            lnk.LinkClicked += delegate
            {
                string url = gate.ShopUrl;
                // Only https addresses from the gate are opened; any other address falls back to
                // the fixed shop address.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) url = "https://shop.example/";
                try { Process.Start(url); } catch { }
            };
            Controls.Add(lnk);
            y += (int)(28 * s);
            var lnk2 = new LinkLabel { Text = "購買或詢問：LINE ID demo1234（點這裡加好友）",
                Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(24 * s)) };
            lnk2.LinkClicked += delegate
            {
                try { Process.Start("https://line.me/ti/p/~demo1234"); } catch { }
            };
            Controls.Add(lnk2);
            y += (int)(30 * s);
            lblMsg = new Label { ForeColor = Color.FromArgb(0, 110, 60), Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(22 * s)) };
            Controls.Add(lblMsg);
            y += (int)(30 * s);

            // 按鈕列
            int bw = (int)(112 * s), bh = (int)(34 * s), gap = (int)(8 * s), x = pad;
            // The buttons share one row that starts at pad, and each one advances x by its width
            // plus gap. The close button is anchored to the right edge instead.
            btnCheck = Btn("重新檢查", x, y, bw, bh); x += bw + gap;
            btnCheck.Click += delegate
            {
                // A check already under way never calls back, so the button stays usable and
                // that check's Changed repaints the window.
                if (gate.Checking) { lblMsg.Text = "已在連線中，結果會自動顯示。"; return; }
                // The button stays disabled until the callback reports back, so checks can't
                // overlap.
                btnCheck.Enabled = false; lblMsg.Text = "連線中…";
                gate.CheckAsync(delegate(string m)
                {
                    // The result can arrive after the window was closed, and disposed controls
                    // must not be touched.
                    if (IsDisposed) return;
                    btnCheck.Enabled = true;
                    lblMsg.Text = m;
                    Repaint();
                });
            };
            btnImport = Btn("匯入授權檔…", x, y, bw, bh); x += bw + gap;
            btnImport.Click += delegate
            {
                using (var ofd = new OpenFileDialog())
                {
                    ofd.Title = "選擇授權檔";
                    ofd.Filter = "授權檔 (*.lic)|*.lic|全部檔案|*.*";
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    string m = gate.Import(ofd.FileName);
                    // Import returns an empty string on success and an error message otherwise.
                    lblMsg.Text = m == "" ? "已匯入授權" : m;
                    Repaint();
                }
            };
            // A null caption becomes an empty one; Repaint decides whether the button is visible.
            btnExtra = Btn(extraText ?? "", x, y, (int)(140 * s), bh);
            // The window closes before the action runs.
            btnExtra.Click += delegate { Close(); if (extraAction != null) extraAction(); };
            // Kept so that the transfer-password window opens at the same scale.
            this.scale = s;
            btnMove = Btn("我要換電腦", x, y, (int)(140 * s), bh);
            btnMove.Click += delegate { SelfRebind(); };
            var btnClose = Btn("關閉", W - pad - (int)(80 * s), y, (int)(80 * s), bh);
            btnClose.Click += delegate { Close(); };
            AcceptButton = btnClose;
            // The height reaches the bottom of the button row plus padding.
            ClientSize = new Size(W, y + bh + pad);

            // Unsubscribing on close stops the gate from holding and repainting a closed window.
            gate.Changed += OnGateChanged;
            FormClosed += delegate { gate.Changed -= OnGateChanged; };
            Repaint();
        }

        // 背景執行緒可能在窗被關掉之後才回來；視窗已釋放就不能再碰控制項。
        void OnGateChanged(object s, EventArgs e)
        {
            if (!IsDisposed) Repaint();
        }

        // 截圖用：把授權視窗放到螢幕外、畫成 PNG。回傳 0=成功、1=失敗。
        public static int Shot(string png, string mode, string product, string appName, string lockedNote, string extraText)
        {
            // Builds a throwaway gate over a unique temporary folder, forces the chosen mode,
            // renders the dialog at a scale taken from the screen DPI and saves it. Any exception
            // is logged and returns 1. The folder is deleted in every case, and deletion errors
            // are ignored. Eight hex characters of a new GUID keep runs apart.
            string tmp = Path.Combine(Path.GetTempPath(), "XyLicShot_" + product + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            try
            {
                using (var host = new Form())
                {
                    // Reading Handle creates the host's window handle before the gate is given the
                    // host.
                    IntPtr h = host.Handle;
                    var gate = new LicenseGate(host, product, appName, "shot", lockedNote, tmp);
                    // An unknown mode name makes Enum.Parse throw, which lands in the catch and
                    // returns 1.
                    gate.Mode = (LicMode)Enum.Parse(typeof(LicMode), mode);
                    gate.DaysLeft = 4;
                    float ss;
                    // A DPI of 96 gives scale 1 and 144 gives 1.5; lower values are clamped up to
                    // 1.
                    using (var g = Graphics.FromHwnd(IntPtr.Zero)) ss = Math.Max(1f, g.DpiX / 96f);
                    // A null extraText passes no action, so the extra button stays hidden.
                    // Otherwise a no-op action lets it appear in locked modes.
                    using (var dlg = new LicenseDialog(gate, ss, extraText, extraText == null ? null : (Action)delegate { }))
                    {
                        dlg.StartPosition = FormStartPosition.Manual;
                        // Placed far off-screen so the window can be laid out and drawn without
                        // being seen.
                        dlg.Location = new Point(-5000, -5000);
                        dlg.ShowInTaskbar = false; dlg.TopMost = false;
                        dlg.Show();
                        dlg.Repaint();
                        // Lets pending layout and paint messages run before the capture.
                        Application.DoEvents();
                        using (var bmp = new Bitmap(dlg.Width, dlg.Height))
                        {
                            dlg.DrawToBitmap(bmp, new Rectangle(0, 0, dlg.Width, dlg.Height));
                            bmp.Save(png, ImageFormat.Png);
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                LicenseGate.Log(ex);
                return 1;
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        Button Btn(string text, int x, int y, int w, int h)
        {
            // Adds the button to this window and returns it so the caller can attach handlers.
            var b = new Button { Text = text, Bounds = new Rectangle(x, y, w, h) };
            Controls.Add(b);
            return b;
        }

        public void Repaint()
        {
            // Only overwrites properties from the gate's current state, so it can run any number
            // of times.
            lblHead.Text = gate.Headline();
            lblHead.ForeColor = gate.Locked ? Color.FromArgb(190, 50, 40) : Color.FromArgb(40, 40, 40);
            lblBody.Text = gate.Body();
            lblLocked.Visible = gate.Locked;
            // 額外按鈕只在鎖住且有指定動作時顯示
            btnExtra.Visible = gate.Locked && extraAction != null;
            // The move button depends only on whether the gate allows self-rebinding.
            btnMove.Visible = gate.CanSelfRebind;
        }

        void SelfRebind()
        {
            // Nothing happens unless the user confirms, because a new password voids the previous
            // one.
            if (MessageBox.Show(this,
                "會產生一組新的「換綁密碼」，舊的那組立刻作廢。\n\n" +
                "拿到密碼後，到新電腦裝好同一套軟體、複製新電腦的申請碼，\n" +
                "再到換綁登記頁填入密碼和申請碼，系統每天自動處理。\n" +
                "換好之後，這台電腦會自動停用。\n\n要產生換綁密碼嗎？",
                "我要換電腦", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            btnMove.Enabled = false;
            lblMsg.Text = "連線中…";
            // On success the message is cleared and the password window opens; on failure the
            // result's message is shown.
            gate.RebindKeyAsync(delegate(RebindKeyResult r)
            {
                if (IsDisposed) return;
                btnMove.Enabled = true;
                lblMsg.Text = r.Ok ? "" : r.Message;
                if (r.Ok) ShowRebindKey(this, r, gate.AppName, scale);
            });
        }

        // 顯示換綁密碼。
        internal static Form ShowRebindKey(IWin32Window owner, RebindKeyResult r, string appName, float s)
        {
            // Builds and shows a non-modal window with the password, a copy button, next steps and
            // a button for the registration page, then returns it without waiting. With an owner
            // the window is tied to that owner; otherwise it is shown on its own.
            var f = new Form();
            f.Text = "換綁密碼";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterScreen;
            f.TopMost = true; f.Font = new Font("Microsoft JhengHei UI", 10f);
            f.BackColor = Color.White;
            int W = (int)(540 * s), pad = (int)(20 * s), y = pad;

            var head = new Label { Text = "你的換綁密碼", Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(34 * s)),
                Font = new Font(f.Font.FontFamily, 15f, FontStyle.Bold) };
            f.Controls.Add(head); y += (int)(42 * s);
            var txt = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, TabStop = false,
                Font = new Font("Consolas", 16f, FontStyle.Bold), Text = r.Key,
                Bounds = new Rectangle(pad, y, (int)(290 * s), (int)(34 * s)) };
            f.Controls.Add(txt);
            // Created before the copy button so its handler can change it, but positioned only
            // after the password row has been laid out.
            var msg = new Label { ForeColor = Color.FromArgb(150, 90, 0), Text = r.Message };
            var btnCopy = new Button { Text = "複製", Bounds = new Rectangle(pad + (int)(300 * s), y - (int)(1 * s), (int)(80 * s), (int)(34 * s)) };
            btnCopy.Click += delegate
            {
                try { Clipboard.SetText(r.Key); msg.ForeColor = Color.FromArgb(0, 110, 60);
                    msg.Text = "已複製換綁密碼。請另外存好（例如傳到自己的 LINE），關掉這個視窗就看不到了。"; } catch { }
            };
            f.Controls.Add(btnCopy);
            y += (int)(42 * s);
            msg.Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(40 * s));
            f.Controls.Add(msg); y += (int)(44 * s);

            var guide = new Label
            {
                Text = "接下來：\n"
                     + "① 在新電腦下載並打開「" + appName + "」（要連上網路），授權視窗按「複製」複製新的申請碼。\n"
                     + "② 打開換綁登記頁，填入上面的換綁密碼和新電腦的申請碼，按「登記換綁」。\n"
                     + "③ 系統每天自動處理，完成後在新電腦按「重新檢查」就生效；這台會自動停用。\n"
                     + "※ 同一份授權 30 天內只能自動換綁一次；急用請 LINE 聯絡我們，人工換綁一樣免費。",
                Bounds = new Rectangle(pad, y, W - 2 * pad, (int)(130 * s))
            };
            f.Controls.Add(guide); y += (int)(138 * s);

            int bh = (int)(34 * s);
            var btnAdmin = new Button { Text = "開啟換綁登記頁", Bounds = new Rectangle(pad, y, (int)(160 * s), bh) };
            // Copied to a local so the https check replaces it once and later clicks reuse the
            // result.
            string adminUrl = r.Url;
            btnAdmin.Click += delegate
            {
                // Any non-https address falls back to the fixed registration page.
                if (!adminUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    adminUrl = "https://lic.shop.example/rebind";
                try { Process.Start(adminUrl); } catch { }
            };
            f.Controls.Add(btnAdmin);
            var btnClose = new Button { Text = "關閉", Bounds = new Rectangle(W - pad - (int)(80 * s), y, (int)(80 * s), bh) };
            btnClose.Click += delegate { f.Close(); };
            f.Controls.Add(btnClose);
            f.AcceptButton = btnClose;
            f.ClientSize = new Size(W, y + bh + pad);
            if (owner != null) f.Show(owner); else f.Show();
            f.Activate();
            return f;
        }
    }
}
