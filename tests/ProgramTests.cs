/*
 * These tests drive the program two ways: through MainForm inside the test process, and as
 * Security.exe started by Support.Run. They cover the self test, the screenshot commands, refusing
 * repair while the licence is locked, the header text the findings produce, and the colour menu.
 * Core.NeedReboot and XyTheme.P are static, so the tests that change them set them back before
 * they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Quarolix.License;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// NoLicenseStart is set before the form is built. Show and DoEvents let the form's pending
    /// messages run before the tests read its controls.
    /// </summary>
    internal static MainForm Open()
    {
        MainForm.NoLicenseStart = true;
        var f = new MainForm(false);
        f.Show();
        Application.DoEvents();
        return f;
    }

    static Item It(string name, Status st, string detail) { return new Item { Name = name, State = st, Detail = detail }; }

    [Fact]
    public void SelfTestPassesEveryCase()
    {
        var report = Path.Combine(Support.TempDir(), "r.txt");
        Assert.Equal(0, Support.Run(null, "/selftest", report));
        var lines = File.ReadAllLines(report, Encoding.UTF8);
        // The self test writes one line per case, at least 30 of them, and each line must start
        // with ✔.
        Assert.True(lines.Length >= 30);
        Assert.All(lines, l => Assert.StartsWith("✔", l));
    }

    [Fact]
    public void ShotAndLicShotWritePngs()
    {
        var dir = Support.TempDir();
        Assert.Equal(0, Support.Run(null, "/shot", Path.Combine(dir, "main.png"), "Expired"));
        Assert.Equal(0, Support.Run(null, "/licshot", Path.Combine(dir, "lic.png"), "Full"));
        foreach (var png in new[] { "main.png", "lic.png" })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, png)).Take(4).ToArray());
        // An unknown mode name has to end with a non-zero exit code.
        Assert.NotEqual(0, Support.Run(null, "/licshot", Path.Combine(dir, "x.png"), "NoSuchMode"));
    }

    [Fact]
    public void SelfTestAndShotKeepTheSavedLicenceState()
    {
        // The state holds a firstSeen six days back and a block. Both must survive the self test
        // and the shot unchanged.
        var firstSeen = DateTime.UtcNow.AddDays(-6).ToString("yyyy-MM-ddTHH:mm:ssZ");
        Support.WithLicenceState("{\"firstSeen\":\"" + firstSeen + "\",\"blocked\":\"suspended\"}", path =>
        {
            var dir = Support.TempDir();
            Assert.Equal(0, Support.Run(null, "/selftest", Path.Combine(dir, "r.txt")));
            Assert.Equal(0, Support.Run(null, "/shot", Path.Combine(dir, "s.png"), "Full"));
            var state = File.ReadAllText(path);
            Assert.Contains("\"firstSeen\":\"" + firstSeen + "\"", state);
            Assert.Contains("\"blocked\":\"suspended\"", state);
        });
    }

    [Fact]
    public void RepairIsRefusedWhileTheLicenceIsLocked()
    {
        using (var f = Open())
        {
            f.ForceLicenseModeForShot(LicMode.Expired);
            // In Expired mode the repair button only logs a refusal: busy stays false, the header
            // never shows repair in progress, and a LicenseDialog opens.
            Support.Field<Button>(f, "bFix").PerformClick();
            Application.DoEvents();
            Assert.Contains("授權受限中", Support.Field<TextBox>(f, "logBox").Text);
            Assert.False(Support.Field<bool>(f, "busy"));
            Assert.DoesNotContain("修復中", Support.Field<Label>(f, "head").Text);
            var dialog = Application.OpenForms.OfType<LicenseDialog>().Single();
            Assert.Equal("試用期已結束", dialog.Controls[0].Text);
            dialog.Close();
        }
    }

    [Fact]
    public void HeaderSumsUpTheFindings()
    {
        using (var f = Open())
        {
            var head = Support.Field<Label>(f, "head");
            var rtOk = It("即時保護", Status.Ok, "開啟中");
            var rtBad = It("即時保護", Status.Bad, "沒開：即時保護");
            var other = It("其他防毒軟體", Status.Warn, "有「X」正在保護，微軟防毒會自動讓位");
            var warn = It("病毒碼", Status.Warn, "讀不到");
            // Sets the static NeedReboot flag, then redraws the header and list from the given
            // items.
            Action<bool, bool, Item[]> show = (reboot, afterFix, items) => { Core.NeedReboot = reboot; f.ShowItems(items.ToList(), afterFix); };

            // A reboot after a repair takes priority even when an item is still Bad.
            show(true, true, new[] { rtBad });
            Assert.StartsWith("⚠ 設定已處理，請重新開機", head.Text);
            // Outside a repair, another antivirus that is protecting explains the Bad real-time
            // item, so the header does not count it.
            show(true, false, new[] { other, rtBad });
            Assert.Equal("⚠ 有其他防毒在保護，微軟防毒自動讓位", head.Text);
            // A Warn item does not spoil the all-clear when real-time protection is Ok; on its own
            // it gives the yellow hint.
            show(false, false, new[] { rtOk, warn });
            Assert.Equal("✔ 微軟防毒運作正常", head.Text);
            show(false, false, new[] { warn });
            Assert.Equal("⚠ 請看黃色項目", head.Text);
            // After a repair the header counts the Bad items left; before one it asks the user to
            // press the button.
            show(false, true, new[] { rtBad, It("防毒總開關", Status.Bad, "被關閉") });
            Assert.Equal("✘ 有 2 項異常沒修好，請看紅色項目說明", head.Text);
            show(false, false, new[] { rtBad });
            Assert.Equal("✘ 有 1 項異常，請按「一鍵啟用微軟防毒」", head.Text);
            Assert.Equal(3, Support.Field<ListView>(f, "list").Columns.Count);
        }
        // NeedReboot is static; it is cleared so later tests start without it.
        Core.NeedReboot = false;
    }

    [Fact]
    public void ColourMenuRecoloursTheWindowAndIsRemembered()
    {
        using (var f = Open())
        {
            f.ShowItems(new List<Item> { It("a", Status.Ok, ""), It("b", Status.Bad, ""), It("c", Status.Warn, "") }, false);
            var before = XyTheme.P;
            var menu = XyTheme.Menu(f.ApplyTheme);
            var items = menu.Items.Cast<ToolStripMenuItem>().ToList();
            try
            {
                // Clicking another palette sets XyTheme.P, saves its name for the user, and calls
                // ApplyTheme with the old palette.
                items.First(i => i.Text != before.Name).PerformClick();
                var now = XyTheme.P;
                Assert.NotSame(before, now);
                Assert.Equal(now.Bg, f.BackColor);
                var rows = Support.Field<ListView>(f, "list").Items.Cast<ListViewItem>().Select(i => i.ForeColor).ToArray();
                // Rows keep their role: Ok rows show Green, Bad rows Red and Warn rows Warn from
                // the new palette.
                Assert.Equal(new[] { now.Green, now.Red, now.Warn }, rows);
                XyTheme.P = before;
                // Load picks from the same fixed palette array, so reading back the saved name
                // yields the very same instance.
                XyTheme.Load();
                Assert.Same(now, XyTheme.P);
            }
            finally { items.First(i => i.Text == before.Name).PerformClick(); }   // 還原使用者的選擇
        }
    }
}
