/*
 * These tests check the licence logic: the plain rules in LicRules, token checks in XyLicense,
 * signature verification, and how the program and its windows react to a licence server.
 * AnswerNone runs a local HTTP listener on a port from FreePort that answers every request with
 * status none. A ManualResetEvent can hold each answer back, so a test can act while a check is
 * still running. Pump keeps the window messages flowing until a condition holds, so the form's
 * callbacks run on the test thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Quarolix.License;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void DecideBranchesTheSelfTestLeavesOpen()
    {
        var now = new DateTime(2026, 12, 1, 4, 0, 0, DateTimeKind.Utc);
        int days;
        // A gift with no end date turns into OfflineTooLong when the fifth argument lies fifteen
        // days before now.
        Assert.Equal(LicMode.OfflineTooLong, LicRules.Decide("gift", null, null, now, now.AddDays(-15), now, out days));
        Assert.Equal(LicMode.Expired, LicRules.Decide("trial", new DateTime(2026, 11, 30), null, now, null, now, out days));
        // The end date is ten calendar days after now's date, and days comes out 10 even though
        // now is at 04:00 rather than midnight.
        Assert.Equal(LicMode.Plan, LicRules.Decide("monthly", new DateTime(2026, 12, 11), null, now, now, now, out days));
        Assert.Equal(10, days);
        // "suspended" wins over a trial whose end date is still ahead.
        Assert.Equal(LicMode.Suspended, LicRules.Decide("trial", new DateTime(2026, 12, 20), "suspended", now, now, now, out days));
        // 16:00 UTC maps to the next calendar date, so TwDate shifts times by at least eight
        // hours.
        Assert.Equal(new DateTime(2026, 12, 2), LicRules.TwDate(new DateTime(2026, 12, 1, 16, 0, 0, DateTimeKind.Utc)));
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is dropped.
    /// </summary>
    static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    /// <summary>
    /// A token is the encoded JSON payload, a dot, and the encoded signature.
    /// </summary>
    static string Token(string json, byte[] sig) { return B64u(Encoding.UTF8.GetBytes(json)) + "." + B64u(sig); }

    [Fact]
    public void CheckRejectsMalformedAndUnsignedLicences()
    {
        string why;
        Assert.Null(XyLicense.Check("abc", LicenseGate.Keys, "defenderon", "h", "s", out why));
        Assert.Equal("格式錯誤", why);
        // The payload bytes are not valid UTF-8, which counts as a format error just as a token
        // without a dot does.
        Assert.Null(XyLicense.Check(B64u(new byte[] { 0xC3, 0x28 }) + "." + B64u(new byte[64]), LicenseGate.Keys, "defenderon", "h", "s", out why));
        Assert.Equal("格式錯誤", why);
        // A key name that LicenseGate.Keys lacks is rejected before the signature is looked at;
        // with "main" the all-zero signature is what fails.
        Assert.Null(XyLicense.Check(Token("{\"key\":\"other\",\"v\":1}", new byte[64]), LicenseGate.Keys, "defenderon", "h", "s", out why));
        Assert.Equal("不認得的簽章鑰", why);
        Assert.Null(XyLicense.Check(Token("{\"key\":\"main\",\"v\":1,\"kind\":\"full\"}", new byte[64]), LicenseGate.Keys, "defenderon", "h", "s", out why));
        Assert.Equal("簽章不符", why);
    }

    [Fact]
    public void Ed25519VerifiesRfc8032Test1()
    {
        var pub = LicenseGate.Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        var sig = LicenseGate.Hex("e55643a9a0a561ab81ffbd2be5aa934523f301c0aa414a238c9e8a6ba8deea994ce1173cbbf2975fca5e49babcaecc96bdd39b665313e0275ff06e1ed75cb001");
        Assert.True(XyEd25519.Verify(pub, new byte[0], sig));
        // Flipping a single bit of the signature must make the same check fail.
        sig[10] ^= 1;
        Assert.False(XyEd25519.Verify(pub, new byte[0], sig));
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped so that the caller can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // 127.0.0.1:port 上的授權伺服器：每個請求都回 status none，回答前先等 hold 放行；asked 收到問的路徑
    static HttpListener AnswerNone(int port, ManualResetEvent hold, Action<string> asked)
    {
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var c = http.GetContext();
                    // The path is recorded before waiting on hold, so it is seen even while the
                    // answer is held back.
                    asked(c.Request.Url.AbsolutePath);
                    hold.WaitOne();
                    var body = Encoding.UTF8.GetBytes("{\"status\":\"none\",\"server_time\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }   // 關掉 listener 就結束
        }) { IsBackground = true }.Start();
        return http;
    }

    [Fact]
    public void LicenseCheckReportsTheServerAnswer()
    {
        var dir = Support.TempDir();
        int port = FreePort();
        string asked = null;
        // The event starts set, so every answer goes out at once.
        var http = AnswerNone(port, new ManualResetEvent(true), p => asked = p);
        try
        {
            var report = Path.Combine(dir, "ok.txt");
            // Run passes the address in QUAROLIX_LIC_SERVER, and the check asks the license path
            // and reports the server's status.
            Assert.Equal(0, Support.Run("http://127.0.0.1:" + port, "/licensecheck", report));
            Assert.Equal("/api/v1/license", asked);
            var text = File.ReadAllText(report, Encoding.UTF8);
            Assert.Contains("status=none", text);
            Assert.Contains("伺服器上沒有這台電腦的授權", text);
        }
        finally { http.Close(); }

        var none = Path.Combine(dir, "none.txt");
        // A new free port with no listener on it: the check exits with 1 and its report says it
        // could not connect.
        Assert.Equal(1, Support.Run("http://127.0.0.1:" + FreePort(), "/licensecheck", none));
        Assert.Contains("連到伺服器  False", File.ReadAllText(none, Encoding.UTF8));
    }

    static void Pump(Func<bool> until)
    {
        // Up to 1500 rounds of 20 ms, about 30 seconds. DoEvents lets the form handle the check's
        // results on this thread.
        for (int i = 0; i < 1500 && !until(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(until(), "等不到授權檢查結束");
    }

    [Fact]
    public void LicenceBarAndRecheckFollowTheServerCheck()
    {
        int port = FreePort();
        // Starts unset, so AnswerNone holds back every answer until Set.
        var hold = new ManualResetEvent(false);   // 第一次檢查先卡住，等視窗按下「重新檢查」
        var http = AnswerNone(port, hold, p => { });
        // Url is a static field read by reflection, and its old value is put back in finally.
        var url = typeof(LicenseGate).GetField("Url");
        var was = url.GetValue(null);
        url.SetValue(null, "http://127.0.0.1:" + port + "/api/v1/license");   // 等同 QUAROLIX_LIC_SERVER
        try
        {
            Support.WithLicenceState("{}", path =>
            {
                using (var f = ProgramTests.Open())
                {
                    f.License.CheckAsync(null);   // 像啟動時的檢查
                    LicenseDialog.ShowFor(f.License, 1f, null, null);
                    using (var dialog = Application.OpenForms.OfType<LicenseDialog>().Single())
                    {
                        var check = Support.Field<Button>(dialog, "btnCheck");
                        // The click comes while the startup check is still held; afterwards the
                        // bar must show no licence and the button must be usable again.
                        check.PerformClick();
                        hold.Set();
                        Pump(() => !f.License.Checking);
                        Assert.Equal("🔑 授權：尚未登記　（點這裡看授權）", Support.Field<LinkLabel>(f, "lblLic").Text);
                        Assert.True(check.Enabled);
                        // A second check, answered at once now that hold is set; the button turns
                        // enabled again when it ends.
                        check.PerformClick();
                        Pump(() => check.Enabled);
                        Assert.Equal("伺服器上沒有這台電腦的授權", Support.Field<Label>(dialog, "lblMsg").Text);
                    }
                }
            });
        }
        finally
        {
            url.SetValue(null, was);
            http.Close();
        }
    }
}
