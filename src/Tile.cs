/*
 * Draws one catalog entry as a fixed 200 by 290 clickable card. The constructor requests the cover
 * and repaints when it arrives. Mouse enter and leave toggle a hover flag, which OnPaint reads to
 * shift the poster up and outline it. OnPaint builds the status line from the entry's type and
 * from whether Lib reports its id as present.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DorleLia
{
    // A poster tile: cover art, title and a status line. Hovering lifts the cover and outlines it.
    internal class Tile : Control
    {
        public CatalogGame G;
        Image img;
        bool hot;

        public Tile(CatalogGame g)
        {
            G = g;
            Size = new Size(200, 290);
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            Margin = new Padding(10);
            BackColor = T.Bg;
            // The callback runs on the context that was current during construction. A cover
            // already in memory arrives synchronously here, before the tile is shown.
            Covers.Get(g.cover, i => { img = i; Invalidate(); });
        }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // At rest the poster spans y 4 to 234. Hovered, it spans y 0 to 230, which gives the
            // 4-pixel lift.
            var poster = new Rectangle(0, hot ? 0 : 4, 200, 230);
            if (img != null) gr.DrawImage(img, poster);
            else using (var fill = new SolidBrush(T.Panel)) gr.FillRectangle(fill, poster);
            if (hot)
                using (var pen = new Pen(Color.White, 3f)) gr.DrawRectangle(pen, 1, 1, 197, 228);

            TextRenderer.DrawText(gr, G.title, T.F(10.5f, FontStyle.Bold), new Rectangle(0, 240, 200, 22), Color.White, TextFormatFlags.EndEllipsis);
            // Checked on every paint, so the status reflects the current install state whenever
            // the tile repaints.
            bool have = Lib.Has(G.id);
            // Only type "download" can read "Installed". Every other type shows the browser text.
            string status = G.type == "download"
                ? (have ? "Installed" : "Free · Download")
                : "Free · Play in browser";
            // The colour follows have alone: green when present, otherwise the muted theme colour.
            TextRenderer.DrawText(gr, status, T.F(9f, FontStyle.Regular), new Rectangle(0, 262, 200, 20),
                have ? Color.FromArgb(110, 220, 140) : T.Muted, TextFormatFlags.Default);
        }
    }
}
