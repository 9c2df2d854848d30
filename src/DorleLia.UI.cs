/*
 * Provides the launcher's shared look. T holds the colour palette and a cache of Segoe UI fonts.
 * Btn is a flat button built from them in a primary form, red and larger, or a secondary form,
 * panel-coloured and bordered.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DorleLia
{
    static class T
    {
        public static readonly Color Red = Color.FromArgb(226, 16, 30);
        public static readonly Color RedDark = Color.FromArgb(150, 10, 20);
        public static readonly Color Bg = Color.FromArgb(18, 18, 21);
        public static readonly Color Panel = Color.FromArgb(30, 30, 35);
        public static readonly Color Text = Color.White;
        public static readonly Color Muted = Color.FromArgb(175, 175, 185);
        public static readonly Color Green = Color.FromArgb(31, 143, 69);

        // Fonts are cached so each size and style is created only once.
        static readonly System.Collections.Generic.Dictionary<string, Font> cache = new System.Collections.Generic.Dictionary<string, Font>();

        public static Font F(float s, FontStyle st = FontStyle.Regular)
        {
            // Size 12 with Bold gives the key "12|Bold". Cached fonts are shared by every caller,
            // so none may dispose one. The dictionary has no lock, so calls belong on a single
            // thread.
            string key = s + "|" + st;
            Font f;
            if (!cache.TryGetValue(key, out f)) cache[key] = f = new Font("Segoe UI", s, st, GraphicsUnit.Point);
            return f;
        }
    }

    class Btn : Button
    {
        public Btn(string text, bool primary = false)
        {
            Text = text; FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand;
            Font = T.F(primary ? 12 : 10, FontStyle.Bold);
            BackColor = primary ? T.Red : T.Panel; ForeColor = Color.White;
            // A primary button has a border size of 0, so this border colour only shows on
            // secondary buttons.
            FlatAppearance.BorderSize = primary ? 0 : 1; FlatAppearance.BorderColor = Color.FromArgb(70, 70, 78);
            FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(255, 43, 56) : Color.FromArgb(45, 45, 52);
            // Turning off UseVisualStyleBackColor lets BackColor take effect. Sizes are 220×48 for
            // primary and 150×36 for secondary.
            Height = primary ? 48 : 36; Width = primary ? 220 : 150; UseVisualStyleBackColor = false;
        }
    }
}
