/*
 * Paints the window's overlay UI and its static backdrop with GDI+: a dropdown list of language or
 * server entries, a help dialog with an optional problem box and five numbered steps plus its
 * buttons, and a background bitmap built in one pass. Button highlights come from comparing each
 * button with the form's _hover and _down fields. NeonPath, NeonLine and FadeLine make glow
 * effects by stacking translucent strokes or gradients, and the popup, the dialog and the
 * background all use them. RenderBackground draws through a scale transform of _s, so its
 * coordinates are logical W×H units.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace L2Update {
    sealed partial class MainForm {
        /// <summary>
        /// Draws a rounded dark panel with a violet glow, then each entry in turn: a cyan tint when
        /// hovered, a separator, an accent bar when checked, an icon, the label and an optional
        /// hint.
        /// </summary>
        void DrawPopup(Graphics g) {
            using (GraphicsPath gp = RoundRect(_popupRect, 6f)) {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(248, 16, 18, 24))) g.FillPath(b, gp);
                NeonPath(g, gp, Brand.Violet, Brand.VioletCore, 0.8f);
            }
            for (int i = 0; i < _popupItems.Count; i++) {
                Btn b = _popupItems[i];
                bool hover = b == _hover, active = b.IsChecked;
                if (hover) using (GraphicsPath gp = RoundRect(b.R, 4f))
                    using (SolidBrush hb = new SolidBrush(Color.FromArgb(34, Brand.Cyan))) g.FillPath(hb, gp);
                // Every entry except the first gets a separator along its top edge, inset 10 px on
                // each side, so no line sits against the panel border.
                if (i > 0) using (Pen p = new Pen(Color.FromArgb(120, Brand.Line), 1f))
                    g.DrawLine(p, b.R.X + 10f, b.R.Y, b.R.Right - 10f, b.R.Y);
                if (active) using (SolidBrush ab = new SolidBrush(Brand.Jackpot))
                    g.FillRectangle(ab, b.R.X + 2f, b.R.Y + 9f, 3f, b.R.Height - 18f);
                float x = b.R.X + 16f, cy = b.R.Y + b.R.Height / 2f;
                // The flag index comes from Array.IndexOf over L.Codes. An icon code missing from
                // that list yields -1, which DrawFlag handles like any index other than 1, 2 or 3.
                // Flag entries push the label 32 px right and server entries push it 26 px.
                if ((string)b.Tag == "lang") { DrawFlag(g, Array.IndexOf(L.Codes, b.Icon), new RectangleF(x, cy - 7.5f, 22f, 15f)); x += 32f; }
                else { DrawGlyph(g, "server", new RectangleF(x, cy - 7f, 14f, 14f), Brand.Cyan, 1.3f); x += 26f; }
                // Active or hovered labels use full text colour and the rest use alpha 210. The y
                // value centres the font height on the row midline, plus a 1 px nudge.
                using (SolidBrush b2 = new SolidBrush(active || hover ? Brand.Text : Color.FromArgb(210, Brand.Text)))
                    g.DrawString(b.Label(), _fBtn, b2, x, cy - _fBtn.GetHeight(g) / 2f + 1f, StringFormat.GenericTypographic);
                // Only the server entry whose Icon is "Auto" shows the hint, right-aligned within
                // a 14 px right margin.
                if ((string)b.Tag == "server" && b.Icon == "Auto")
                    DrawText(g, L.T("Mirror_AutoHint"), _fSmall, Brand.Muted, new RectangleF(b.R.X, b.R.Y, b.R.Width - 14f, b.R.Height), StringAlignment.Far);
            }
        }

        /// <summary>
        /// Dims the whole window, draws the panel, title and underline, then stacks content
        /// downward by advancing y. The problem box is drawn only when _problem is set.
        /// </summary>
        void DrawModal(Graphics g) {
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(180, 4, 5, 7))) g.FillRectangle(dim, 0, 0, W, H);
            using (GraphicsPath gp = RoundRect(ModalR, 8f)) {
                using (LinearGradientBrush br = new LinearGradientBrush(
                    new RectangleF(ModalR.X, ModalR.Y - 1f, ModalR.Width, ModalR.Height + 2f),
                    Color.FromArgb(252, 22, 20, 30), Color.FromArgb(252, 12, 14, 18), 90f))
                    g.FillPath(br, gp);
                NeonPath(g, gp, Brand.Violet, Brand.VioletCore, 1f);
            }
            using (SolidBrush b = new SolidBrush(Brand.Text))
                g.DrawString(L.T("Help_Title"), _fTitle, b, ModalR.X + 32f, ModalR.Y + 26f, StringFormat.GenericTypographic);
            NeonLine(g, ModalR.X + 32f, ModalR.Y + 66f, ModalR.X + 32f + 120f, Brand.Violet);
            float y = ModalR.Y + 86f;
            if (_problem != null) {
                // Inner width is the modal width minus 32 px margins on both sides (64), minus 28
                // px kept for the red bullet. The box spans the full inner width and indents its
                // text by 28.
                float wcol = ModalR.Width - 64f - 28f;
                float h = MeasureParagraph(g, _problem, _fBody, wcol);
                RectangleF rc = new RectangleF(ModalR.X + 32f, y, ModalR.Width - 64f, h + 20f);
                using (GraphicsPath gp = RoundRect(rc, 5f)) {
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(40, Brand.Red))) g.FillPath(b, gp);
                    using (Pen p = new Pen(Color.FromArgb(160, Brand.Red), 1f)) g.DrawPath(p, gp);
                }
                using (SolidBrush b = new SolidBrush(Brand.Red)) g.FillEllipse(b, rc.X + 12f, rc.Y + 14f, 7f, 7f);
                DrawParagraph(g, _problem, _fBody, Brand.Text, new RectangleF(rc.X + 28f, rc.Y + 10f, wcol, h + 4f));
                y = rc.Bottom + 18f;
            }
            // One font serves all five step numbers and is disposed after the loop. Step texts
            // come from the keys Help_1 to Help_5.
            using (Font num = new Font("Segoe UI Semibold", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                for (int i = 1; i <= 5; i++) {
                    string txt = L.T("Help_" + i);
                    // The text column gives up 36 px for the 22 px number circle and its gap.
                    float wcol = ModalR.Width - 64f - 36f;
                    float h = MeasureParagraph(g, txt, _fBody, wcol);
                    RectangleF r = new RectangleF(ModalR.X + 32f, y + 1f, 22f, 22f);
                    using (Pen p = new Pen(Brand.Lime, 1.3f)) g.DrawEllipse(p, r);
                    DrawText(g, i.ToString(), num, Brand.LimeTop, new RectangleF(r.X, r.Y - 0.5f, r.Width, r.Height), StringAlignment.Center);
                    DrawParagraph(g, txt, _fBody, Color.FromArgb(228, Brand.Text), new RectangleF(ModalR.X + 32f + 36f, y + 4f, wcol, h + 4f));
                    // Each row advances by at least 26 px so the circle never overlaps the next
                    // step. For example, h = 18 advances 40 and h = 50 advances 64.
                    y += Math.Max(26f, h) + 14f;
                }
            // Buttons are drawn last so they sit above the dialog content.
            foreach (Btn b in _modalBtns) DrawModalButton(g, b);
        }

        void DrawModalButton(Graphics g, Btn b) {
            // Hover needs the button to be enabled, and the pressed look needs hover, so a
            // disabled button never shows either state.
            bool en = b.IsEnabled, hov = b == _hover && en, dn = hov && b == _down;
            string txt = b.Label != null ? b.Label() : "";
            // There are three looks: a close glyph, a lime gradient for the primary button, and a
            // cyan outline for all other kinds.
            if (b.Kind == BtnKind.ModalClose) {
                if (hov) using (GraphicsPath gp = RoundRect(b.R, 4f))
                    using (SolidBrush hb = new SolidBrush(Color.FromArgb(34, 255, 255, 255))) g.FillPath(hb, gp);
                DrawGlyph(g, "close", new RectangleF(b.R.X + 9f, b.R.Y + 9f, 14f, 14f), hov ? Color.White : Brand.Muted, 1.4f);
            } else if (b.Kind == BtnKind.ModalPrimary) {
                using (GraphicsPath gp = RoundRect(b.R, 5f)) {
                    Color c1 = hov ? Color.FromArgb(232, 250, 110) : Brand.LimeTop;
                    Color c2 = dn ? Color.FromArgb(58, 78, 10) : Brand.LimeDark;
                    using (LinearGradientBrush br = new LinearGradientBrush(
                        new RectangleF(b.R.X, b.R.Y - 1f, b.R.Width, b.R.Height + 2f),
                        c1, c2, 90f)) {
                        // InterpolationColors overrides the two constructor colours, so the blend
                        // repeats them: c1 follows hover and c2 the press.
                        ColorBlend cb = new ColorBlend();
                        cb.Colors = new Color[] { c1, Brand.Lime, c2 };
                        cb.Positions = new float[] { 0f, 0.55f, 1f };
                        br.InterpolationColors = cb;
                        g.FillPath(br, gp);
                    }
                    using (Pen p = new Pen(Color.FromArgb(230, 40, 56, 6), 1f)) g.DrawPath(p, gp);
                }
                // A disabled primary button keeps its dark text colour, drawn at alpha 120.
                DrawText(g, txt, _fBtn, en ? Color.FromArgb(24, 32, 4) : Color.FromArgb(120, 24, 32, 4), b.R, StringAlignment.Center);
            } else {
                using (GraphicsPath gp = RoundRect(b.R, 5f)) {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(hov ? 40 : 14, Brand.Cyan))) g.FillPath(sb, gp);
                    using (Pen p = new Pen(hov ? Brand.Cyan : Brand.Line, 1f)) g.DrawPath(p, gp);
                }
                DrawText(g, txt, _fBtn, !en ? Brand.Muted : hov ? Color.White : Brand.Text, b.R, StringAlignment.Center);
            }
        }

        /// <summary>
        /// Allocates a premultiplied ARGB bitmap at the client's pixel size and draws layers in
        /// order: night fill, cover art, left scrim, bottom fade, nav bar, logo, card, footer and
        /// frame.
        /// </summary>
        Bitmap RenderBackground() {
            Bitmap bg = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bg)) {
                g.ScaleTransform(_s, _s);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.Clear(Brand.Night);
                Bitmap art = Assets.Img("bg.jpg");
                if (art != null) {
                    // The cover scale is the larger of the two ratios, so the image fills both
                    // the width and the height of the window.
                    float scale = Math.Max((float)W / art.Width, (float)H / art.Height);
                    // The art is right-aligned, so any overflow is cropped on the left. With W =
                    // 1000, H = 650 and a 1920×1080 image, the scale is max(0.52, 0.60) = 0.60 and
                    // the image starts at x ≈ −156.
                    g.DrawImage(art, new RectangleF(W - art.Width * scale, 0, art.Width * scale, art.Height * scale));
                }
                // At angle 0 the gradient runs left to right: nearly opaque night on the left,
                // fading to transparent at the right, so the art shows only on that side. The
                // black constructor colours are replaced by the blend.
                using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(0, 0, W, H),
                    Color.Black, Color.Black, 0f)) {
                    lb.InterpolationColors = new ColorBlend {
                        Colors = new[] { Color.FromArgb(240, Brand.Night), Color.FromArgb(214, Brand.Night), Color.FromArgb(50, Brand.Night), Color.FromArgb(0, Brand.Night) },
                        Positions = new[] { 0f, 0.53f, 0.7f, 1f }
                    };
                    g.FillRectangle(lb, 0, 0, W, H);
                }
                // At angle 90 the fade runs downward from y = 470, darkening toward the footer.
                using (LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(0, 470f, W, 179f),
                    Color.FromArgb(0, Brand.Night), Brand.Night, 90f))
                    g.FillRectangle(fade, 0, 470f, W, 178f);
                using (LinearGradientBrush nav = new LinearGradientBrush(new RectangleF(0, 0, W, 47f),
                    Color.FromArgb(252, Brand.NavTop), Color.FromArgb(252, 14, 21, 25), 90f))
                    g.FillRectangle(nav, 0, 0, W, 46);
                // The half-pixel y puts the 1-unit line on pixel centres so it stays crisp.
                using (Pen p = new Pen(Color.FromArgb(160, Brand.Line), 1f)) g.DrawLine(p, 0, 45.5f, W, 45.5f);
                FadeLine(g, 45.5f, Brand.Cyan, 110);
                Bitmap logo = Assets.Img("logo.png");
                if (logo != null) {
                    float lw = logo.Width * 1.18f, lh = logo.Height * 1.18f;
                    g.DrawImage(logo, new RectangleF(34, 60, lw, lh));
                }
                using (GraphicsPath gp = RoundRect(Card, 6f)) {
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(222, 11, 14, 17))) g.FillPath(b, gp);
                    NeonPath(g, gp, Brand.Cyan, Brand.CyanCore, 1f);
                }
                using (SolidBrush b = new SolidBrush(Color.FromArgb(250, 11, 13, 16))) g.FillRectangle(b, 0, FootY, W, 52f);
                using (Pen p = new Pen(Brand.Line, 1f)) g.DrawLine(p, 0, 648.5f, W, 648.5f);
                FadeLine(g, 648.5f, Brand.Cyan, 90);
                // A pen width and inset of 1/_s and 0.5/_s undo the scale, so the frame stays one
                // physical pixel wide and lies inside the bitmap.
                using (Pen p = new Pen(Color.FromArgb(200, Brand.Line), 1f / _s))
                    g.DrawRectangle(p, 0.5f / _s, 0.5f / _s, W - 1f / _s, H - 1f / _s);
            }
            return bg;
        }

        /// <summary>
        /// Four halo strokes run from 10.4 down to 2.6 wide, each at alpha 16×intensity, and their
        /// overlaps build a glow. A bright 1.6 stroke and a thin core line follow. At intensity 0.8
        /// the alphas are 12, 235 and 120.
        /// </summary>
        static void NeonPath(Graphics g, GraphicsPath path, Color neon, Color core, float intensity) {
            for (int i = 4; i >= 1; i--)
                using (Pen p = new Pen(Color.FromArgb((int)(16 * intensity), neon), i * 2.6f) { LineJoin = LineJoin.Round })
                    g.DrawPath(p, path);
            using (Pen p = new Pen(Color.FromArgb((int)(235 * Math.Min(1f, intensity + 0.3f)), neon), 1.6f)) g.DrawPath(p, path);
            using (Pen p = new Pen(Color.FromArgb((int)(150 * intensity), core), 0.7f)) g.DrawPath(p, path);
        }

        /// <summary>
        /// Three round-capped strokes, 7.5, 5 and 2.5 wide at alpha 22, form the glow, and a solid
        /// 1.6 stroke sits on top.
        /// </summary>
        static void NeonLine(Graphics g, float x1, float y, float x2, Color neon) {
            for (int i = 3; i >= 1; i--)
                using (Pen p = new Pen(Color.FromArgb(22, neon), i * 2.5f)
                { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(p, x1, y, x2, y);
            using (Pen p = new Pen(neon, 1.6f)) g.DrawLine(p, x1, y, x2, y);
        }

        /// <summary>
        /// Fills a 1.2-unit strip centred on y, across the full width. The colour is transparent at
        /// both ends and peaks at the given alpha 35% of the way from the left. The blend replaces
        /// the constructor colours.
        /// </summary>
        static void FadeLine(Graphics g, float y, Color c, int alpha) {
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(0, y - 1f, W, 2f), Color.Transparent, c, 0f)) {
                lg.InterpolationColors = new ColorBlend {
                    Colors = new[] { Color.FromArgb(0, c), Color.FromArgb(alpha, c), Color.FromArgb(0, c) },
                    Positions = new[] { 0f, 0.35f, 1f }
                };
                g.FillRectangle(lg, 0, y - 0.5f, W, 1.2f);
            }
        }

        /// <summary>
        /// Index 1 is painted as two horizontal bands. Index 3 loads the es image, index 2 the en
        /// image, and any other index loads ru. The thin dark border is drawn even when the image
        /// is missing.
        /// </summary>
        static void DrawFlag(Graphics g, int lang, RectangleF r) {
            if (lang == 1) {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(0, 87, 183))) g.FillRectangle(b, r.X, r.Y, r.Width, r.Height / 2f);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 215, 0))) g.FillRectangle(b, r.X, r.Y + r.Height / 2f, r.Width, r.Height / 2f);
            } else {
                Bitmap flag = Assets.Img("flag_" + (lang == 3 ? "es" : lang == 2 ? "en" : "ru") + ".png");
                if (flag != null) g.DrawImage(flag, r);
            }
            using (Pen p = new Pen(Color.FromArgb(90, 0, 0, 0), 1f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }
    }
}
