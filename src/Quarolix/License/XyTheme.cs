/*
 * The window colours. P is the palette in use; Load picks the one saved for this user, Menu lets
 * the user switch and saves the choice, and Remap carries a colour over from the old palette to
 * the same role in the new one, so controls that were coloured by role can be recoloured.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quarolix.License
{
    // 一組配色
    public sealed class XyPal
    {
        public string Name;
        public Color Bg, Card, Gold, Text, Green, Red, Warn, LogBg, OnGold;

        // Remap 依這個順序比對角色
        internal Color[] Roles() { return new[] { Bg, Card, Gold, Text, Green, Red, Warn, LogBg, OnGold }; }
    }

    public static class XyTheme
    {
        const string KeyPath = @"Software\Quarolix";

        static readonly XyPal[] All =
        {
            new XyPal { Name = "深色", Bg = Color.FromArgb(22, 26, 34), Card = Color.FromArgb(34, 40, 52),
                Gold = Color.FromArgb(212, 175, 55), Text = Color.FromArgb(232, 232, 232),
                Green = Color.FromArgb(90, 200, 120), Red = Color.FromArgb(240, 96, 86),
                Warn = Color.FromArgb(240, 180, 60), LogBg = Color.FromArgb(14, 17, 23), OnGold = Color.FromArgb(16, 16, 16) },
            new XyPal { Name = "淺色", Bg = Color.FromArgb(244, 245, 247), Card = Color.FromArgb(255, 255, 255),
                Gold = Color.FromArgb(168, 120, 0), Text = Color.FromArgb(33, 37, 41),
                Green = Color.FromArgb(25, 135, 84), Red = Color.FromArgb(200, 35, 51),
                Warn = Color.FromArgb(190, 110, 0), LogBg = Color.FromArgb(234, 236, 240), OnGold = Color.FromArgb(255, 252, 240) },
        };

        public static XyPal P = All[0];

        // 讀這個使用者存的配色；沒有或不認得就用深色
        public static void Load()
        {
            string name = null;
            try { using (var k = Registry.CurrentUser.OpenSubKey(KeyPath)) if (k != null) name = k.GetValue("Theme") as string; }
            catch { }
            P = All.FirstOrDefault(p => p.Name == name) ?? All[0];
        }

        // 每組配色一項；點了就換成它、記下來，再把換掉的那組交給 apply
        public static ContextMenuStrip Menu(Action<XyPal> apply)
        {
            var menu = new ContextMenuStrip();
            foreach (var p in All)
            {
                var item = new ToolStripMenuItem(p.Name);
                item.Click += delegate
                {
                    var old = P;
                    P = p;
                    try { using (var k = Registry.CurrentUser.CreateSubKey(KeyPath)) k.SetValue("Theme", p.Name); }
                    catch { }
                    apply(old);
                };
                menu.Items.Add(item);
            }
            menu.Opening += delegate { foreach (ToolStripMenuItem i in menu.Items) i.Checked = i.Text == P.Name; };
            return menu;
        }

        // old 裡扮演某角色的顏色 → 目前配色的同一角色；不是配色裡的顏色就原樣
        public static Color Remap(Color c, XyPal old)
        {
            var from = old.Roles();
            int i = Array.FindIndex(from, x => x.ToArgb() == c.ToArgb());
            return i < 0 ? c : P.Roles()[i];
        }
    }
}
