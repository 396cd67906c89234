/*
 * Paints the form's owner-drawn controls, footer text and toast with GDI+. DrawButton works out
 * each button's enabled, hovered and pressed state from the _hover, _down and _modal fields, then
 * branches on its kind. Row, Primary and Social kinds go to their own painters, and the check
 * kinds reuse DrawCheckBox. The painters also read form state such as _popup, _ui, _engine, _phase
 * and _jackpotAt, so a button's look follows that state on each repaint. DrawFooterText and
 * DrawToast are separate entry points that do not go through any button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace L2Update {
    internal sealed partial class MainForm : Form {
        // ------------------------------------------------------------------ кнопки — рисунок
        private void DrawButton(Graphics g, Btn b) {
            // A button counts as hot only when it is enabled and no modal is open, and as pressed
            // only while it is also hot. A press that drags off the button is therefore drawn
            // unpressed.
            bool en = b.IsEnabled, hot = b == _hover && en && !_modal, down = hot && b == _down;
            // Label is a delegate that is called on every paint, so the text follows language
            // changes. A null delegate draws an empty string.
            var r = b.R; var label = b.Label != null ? b.Label() : "";
            switch (b.Kind) {
                case BtnKind.Nav: {
                    // Nav items centre themselves on a fixed 46 px bar height rather than on r.Y.
                    // When an icon is present, the text moves right by the icon width plus 8 px.
                    var ico = Assets.Img(b.Icon); float x = r.X + 10;
                    if (ico != null) { g.DrawImage(ico, x, (46 - ico.Height) / 2f, ico.Width, ico.Height); x += ico.Width + 8; }
                    using (var br = new SolidBrush(hot ? Brand.Cyan : Color.FromArgb(230, Brand.Text))) g.DrawString(label, _fNav, br, x, (46 - _fNav.GetHeight(g)) / 2f + 1f, StringFormat.GenericTypographic);
                    // The hover underline sits at y 44 and is inset 8 px from each side of the
                    // item.
                    if (hot) NeonLine(g, r.X + 8, 44, r.Right - 8, Brand.Cyan);
                    break;
                }
                // The language button stays highlighted while it is hovered or while the "lang"
                // popup is open.
                case BtnKind.Lang: {
                    using (var p = RoundRect(r, 4))
                    using (var fill = new SolidBrush(Color.FromArgb(hot || _popup == "lang" ? 40 : 18, Brand.Cyan)))
                    using (var pen = new Pen(hot || _popup == "lang" ? Brand.Cyan : Brand.Line)) { g.FillPath(fill, p); g.DrawPath(pen, p); }
                    DrawFlag(g, L.Index, new RectangleF(r.X + 10, r.Y + 7.5f, 22, 15));
                    using (var br = new SolidBrush(Brand.Text)) g.DrawString(label, _fNav, br, r.X + 39, r.Y + 7.5f, StringFormat.GenericTypographic);
                    DrawGlyph(g, "chevron", new RectangleF(r.Right - 22, r.Y + 8, 14, 14), Brand.Cyan, 1.5f);
                    break;
                }
                case BtnKind.Win: {
                    // Window buttons get a background only on hover: a red fill for "close" and a
                    // faint white fill for the others.
                    if (hot) using (var p = RoundRect(r, 4))
                        using (var fill = new SolidBrush(b.Icon == "close" ? Color.FromArgb(220, 200, 40, 30) : Color.FromArgb(34, 255, 255, 255))) g.FillPath(fill, p);
                    // The 14 px glyph is centred by offsetting half its size (7 px) from the
                    // rectangle's midpoint.
                    DrawGlyph(g, b.Icon, new RectangleF(r.X + r.Width / 2 - 7, r.Y + r.Height / 2 - 7, 14, 14), hot ? Color.White : Color.FromArgb(210, Brand.Text), 1.4f);
                    break;
                }
                case BtnKind.Row:
                    DrawRowButton(g, b, label, en, hot, down);
                    break;
                case BtnKind.Primary:
                    DrawPlay(g, b, label, en, hot, down);
                    break;
                case BtnKind.Check:
                case BtnKind.FootCheck: {
                    // Check draws a 16 px box and FootCheck a 14 px box. Both are centred
                    // vertically, with the label starting 9 px past the box.
                    float s = b.Kind == BtnKind.Check ? 16 : 14;
                    var box = new RectangleF(r.X + 1, r.Y + (r.Height - s) / 2f, s, s);
                    DrawCheckBox(g, box, b.IsChecked, hot);
                    using (var br = new SolidBrush(hot ? Brand.Text : Brand.Muted)) g.DrawString(label, _fSmall, br, box.Right + 9, r.Y + (r.Height - _fSmall.GetHeight(g)) / 2f + 0.5f, StringFormat.GenericTypographic);
                    break;
                }
                case BtnKind.FootBtn: {
                    using (var p = RoundRect(r, 3))
                    using (var fill = new SolidBrush(Color.FromArgb(hot ? 34 : 12, Brand.Cyan)))
                    using (var pen = new Pen(hot ? Brand.Cyan : Brand.Line)) { g.FillPath(fill, p); g.DrawPath(pen, p); }
                    // Only the text colour tracks the enabled state. The frame needs no disabled
                    // case because hot is already false when the button is disabled.
                    DrawText(g, label, _fSmall, en ? Color.FromArgb(230, Brand.Text) : Brand.Muted, r, StringAlignment.Center, false, StringAlignment.Center);
                    break;
                }
                case BtnKind.FootLink: {
                    var box = new RectangleF(r.X + 1, r.Y + 5, 16, 16);
                    var col = hot ? Brand.Cyan : Color.FromArgb(200, Brand.Cyan);
                    using (var pen = new Pen(col, 1.3f)) g.DrawEllipse(pen, box);
                    // The circled question mark uses a font that is created and disposed on each
                    // paint.
                    using (var f = new Font("Segoe UI Semibold", 10.5f, FontStyle.Regular, GraphicsUnit.Pixel)) DrawText(g, "?", f, col, new RectangleF(box.X, box.Y - 0.5f, box.Width, box.Height), StringAlignment.Center, false, StringAlignment.Center);
                    using (var br = new SolidBrush(hot ? Brand.Cyan : Brand.Text)) g.DrawString(label, _fSmall, br, r.X + 26, r.Y + (r.Height - _fSmall.GetHeight(g)) / 2f + 0.5f, StringFormat.GenericTypographic);
                    break;
                }
                case BtnKind.Folder: {
                    // The layout has three parts: a muted prefix on the left, the label
                    // right-aligned 2 px from the edge, and the _root path squeezed into the gap
                    // between them.
                    float h = _fSmall.GetHeight(g), y = r.Y + (r.Height - h) / 2f + 0.5f;
                    DrawGlyph(g, "folder", new RectangleF(r.X + 1, r.Y + (r.Height - 14) / 2f, 16, 14), Color.FromArgb(hot ? 255 : 200, Brand.Cyan), 1.3f);
                    string pre = L.T("Main_Folder"); float x = r.X + 26;
                    using (var brp = new SolidBrush(Brand.Muted)) g.DrawString(pre, _fSmall, brp, x, y, StringFormat.GenericTypographic);
                    x += Measure(g, pre, _fSmall) + 8;
                    float linkW = Measure(g, label, _fSmall), linkX = r.Right - linkW - 2;
                    using (var br = new SolidBrush(en ? (hot ? Color.White : Brand.Cyan) : Brand.Muted)) g.DrawString(label, _fSmall, br, linkX, y, StringFormat.GenericTypographic);
                    // The hover underline is drawn one pixel above the bottom of the label's line
                    // height.
                    if (hot) using (var pen = new Pen(Brand.Cyan)) g.DrawLine(pen, linkX, y + _fSmall.GetHeight(g) - 1, linkX + linkW, y + _fSmall.GetHeight(g) - 1);
                    // Compact gets 92% of the gap minus 16 px, while the text rectangle gets the
                    // gap minus 12 px. For example, with x = 100 and linkX = 400, the budget is
                    // (400-16-100)*0.92 = 261.28 px inside a 288 px wide box.
                    DrawText(g, Compact(g, _root, _fSmall, (linkX - 16 - x) * 0.92f), _fSmall, hot ? Color.White : Color.FromArgb(230, Brand.Text), new RectangleF(x, r.Y, linkX - 12 - x, r.Height), StringAlignment.Near, true, StringAlignment.Center);
                    break;
                }
                case BtnKind.Social:
                    DrawSocial(g, b, hot);
                    break;
                case BtnKind.Chip: {
                    // A corner radius of half the height turns the rounded rectangle into a pill.
                    using (var p = RoundRect(r, r.Height / 2))
                    using (var fill = new SolidBrush(Color.FromArgb(hot ? 70 : 38, Brand.Red)))
                    using (var pen = new Pen(Color.FromArgb(hot ? 230 : 150, Brand.Red))) { g.FillPath(fill, p); g.DrawPath(pen, p); }
                    using (var br = new SolidBrush(hot ? Color.White : Brand.Text)) g.DrawString(label, _fSmall, br, r.X + 11, r.Y + (r.Height - _fSmall.GetHeight(g)) / 2f + 0.5f, StringFormat.GenericTypographic);
                    // The copy glyph sits 23 px in from the right edge, with the label starting 11
                    // px from the left.
                    DrawGlyph(g, "copy", new RectangleF(r.Right - 23, r.Y + 5, 12, 12), hot ? Color.White : Color.FromArgb(220, Brand.Text), 1.2f);
                    break;
                }
            }
        }

        /// <summary>
        /// Row buttons have two layouts. The server selector shows a prefix, a value and a chevron.
        /// Every other row shows an icon and its text centred together.
        /// </summary>
        private void DrawRowButton(Graphics g, Btn b, string label, bool enabled, bool hot, bool down) {
            RectangleF r = b.R;
            // The server button stays outlined while its "server" popup is open, even after the
            // pointer leaves it.
            bool open = b == _server && _popup == "server";
            using (var p = RoundRect(r, 4)) {
                using (var fill = new SolidBrush(down ? Color.FromArgb(235, 18, 36, 44) : Color.FromArgb(235, Brand.Panel))) g.FillPath(fill, p);
                if (hot || open) NeonPath(g, p, Brand.Cyan, Brand.CyanCore, 0.6f);
                else using (var pen = new Pen(Brand.Line)) g.DrawPath(pen, p);
            }
            Color col = enabled ? (hot ? Color.White : Color.FromArgb(232, Brand.Text)) : Color.FromArgb(120, Brand.Muted);
            Color icoC = enabled ? Brand.Cyan : Color.FromArgb(110, Brand.Cyan);
            float mid = r.Y + r.Height / 2f;
            if (b == _server) {
                DrawGlyph(g, "server", new RectangleF(r.X + 14, mid - 8, 16, 16), icoC, 1.4f);
                string pre = L.T("Btn_Server") + " "; float x = r.X + 40;
                using (var brp = new SolidBrush(Brand.Muted)) g.DrawString(pre, _fBtn, brp, x, mid - _fBtn.GetHeight(g) / 2f + 1, StringFormat.GenericTypographic);
                x += Measure(g, pre, _fBtn) + 4;
                // The value box ends 30 px before the right edge to leave room for the chevron at
                // Right-26. Its width is never less than 12 px.
                DrawText(g, label, _fBtn, col, new RectangleF(x - 2, r.Y, Math.Max(12, (r.Right - 30) - x), r.Height), StringAlignment.Near, true, StringAlignment.Center);
                DrawGlyph(g, open ? "chevron-up" : "chevron", new RectangleF(r.Right - 26, mid - 7, 14, 14), icoC, 1.5f);
            } else {
                string icon = b.Icon;
                // While busy, outside the self-check, and with an engine present, the update
                // button swaps its icon to show the action a click would take: "resume" when the
                // engine is paused, "pause" otherwise.
                if (b == _update && _ui == UiState.Busy && !_selfCheck && _engine != null) icon = _engine.Paused ? "resume" : "pause";
                float textW = Measure(g, label, _fBtn), icoW = 18, gap = 9;
                // The icon (18 px), the gap (9 px) and the text are centred as one block. For
                // example, width 200 and text 100 give startX = r.X + (200-127)/2 = r.X + 36.5.
                float startX = r.X + (r.Width - (icoW + gap + textW)) / 2f;
                // The "check" icon draws a real checkbox that reflects IsChecked instead of a
                // glyph.
                if (icon == "check") DrawCheckBox(g, new RectangleF(startX, mid - 8, 16, 16), b.IsChecked, hot);
                else DrawGlyph(g, icon, new RectangleF(startX, mid - 8, 16, 16), icoC, 1.5f);
                using (var br = new SolidBrush(col)) g.DrawString(label, _fBtn, br, startX + icoW + gap, mid - _fBtn.GetHeight(g) / 2f + 1, StringFormat.GenericTypographic);
            }
        }

        /// <summary>
        /// Exactly one of three looks is drawn, tested in order and ending with an early return.
        /// The first is maintenance (disabled, Maint set, not busy). The second is any other
        /// disabled state, with a progress fill. The third is the enabled lime gradient.
        /// </summary>
        private void DrawPlay(Graphics g, Btn b, string label, bool enabled, bool hot, bool down) {
            RectangleF r = b.R;
            using (var p = RoundRect(r, 6)) {
                if (!enabled && Maint && _ui != UiState.Busy) {
                    // техработы — янтарная пульсирующая кнопка
                    float pulse = 0.6f + 0.4f * (float)Math.Abs(Math.Sin(_phase * 1.6));
                    using (var fill = new SolidBrush(Color.FromArgb(40, 30, 8))) g.FillPath(fill, p);
                    // The strokes are drawn widest first, at 12, 8 and 4 px. Each is translucent,
                    // so the overlap builds a glow that is denser near the edge.
                    for (int w = 3; w >= 1; w--) using (var pen = new Pen(Color.FromArgb((int)(20 * pulse), Brand.Amber), w * 4f) { LineJoin = LineJoin.Round }) g.DrawPath(pen, p);
                    using (var pen = new Pen(Color.FromArgb((int)(200 * pulse), Brand.Amber), 1.2f)) g.DrawPath(pen, p);
                    DrawSpacedCentered(g, label, _fPlay, Color.FromArgb(230, Brand.Amber), r, 3, 0);
                    return;
                }
                if (!enabled) {
                    // проверка / недоступен — тусклая кнопка с заливкой прогресса
                    using (var fill = new SolidBrush(Color.FromArgb(26, 32, 14))) g.FillPath(fill, p);
                    // The fill is only drawn when Progress() is above 0. Its width is r.Width
                    // times the result, so 0.5 fills half the button.
                    float pr = Progress();
                    if (pr > 0) {
                        GraphicsState s = g.Save();
                        // Clipping to the rounded path keeps the corners of the rectangular fill
                        // round. The Save/Restore pair removes that clip again before the outline
                        // is drawn.
                        g.SetClip(p, CombineMode.Intersect);
                        using (var lb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.FromArgb(90, Brand.Lime), Color.FromArgb(40, Brand.LimeDark), 90))
                            g.FillRectangle(lb, r.X, r.Y, r.Width * pr, r.Height);
                        g.Restore(s);
                    }
                    using (var pen = new Pen(Color.FromArgb(110, Brand.Lime))) g.DrawPath(pen, p);
                    DrawSpacedCentered(g, label, _fPlay, Color.FromArgb(205, 214, 236, 110), r, 3, 0);
                    return;
                }
                // For 3 seconds after _jackpotAt, a glow oscillates with sin(jSec*7) and fades
                // linearly. At jSec = 1, jAlpha = (0.5 + 0.5*0.657) * (2/3) ≈ 0.55. A negative
                // jSec, meaning a time still ahead, adds nothing. Hovering forces the glow to full
                // strength.
                double jSec = (DateTime.UtcNow - _jackpotAt).TotalSeconds;
                float jAlpha = hot ? 1f : 0f;
                if (jSec >= 0 && jSec < 3) jAlpha = Math.Max(jAlpha, (float)(0.5 + 0.5 * Math.Sin(jSec * 7)) * (float)(1 - jSec / 3));
                // Values at or below 0.01 skip the loop. Otherwise four strokes of 20, 15, 10 and
                // 5 px stack their alphas into a halo.
                if (jAlpha > 0.01f) for (int w = 4; w >= 1; w--) using (var pen = new Pen(Color.FromArgb((int)(26 * jAlpha), Brand.Jackpot), w * 5f) { LineJoin = LineJoin.Round }) g.DrawPath(pen, p);
                Color c1 = down ? Brand.Lime : (hot ? Color.FromArgb(232, 250, 110) : Brand.LimeTop);
                Color c2 = down ? Color.FromArgb(58, 78, 10) : Brand.LimeDark;
                // A 90° angle makes the gradient run top to bottom. The ColorBlend places pure
                // Lime at 55% of the height, so the lower part darkens faster.
                using (var lb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), c1, c2, 90)) {
                    lb.InterpolationColors = new ColorBlend { Colors = new[] { c1, Brand.Lime, c2 }, Positions = new[] { 0f, 0.55f, 1f } };
                    g.FillPath(lb, p);
                }
                // белый блик сверху (плашка высотой ~46%)
                var rHl = new RectangleF(r.X + 3, r.Y + 2, r.Width - 6, r.Height * 0.46f);
                // The highlight rectangle covers the top 46% of the button and fades from
                // semi-opaque to fully transparent. A pressed button gets a weaker highlight
                // (alpha 30 instead of 80).
                using (var pth = RoundRect(rHl, 4))
                using (var lb = new LinearGradientBrush(new RectangleF(rHl.X, rHl.Y - 1, rHl.Width, rHl.Height + 2), Color.FromArgb(down ? 30 : 80, 255, 255, 235), Color.FromArgb(0, 255, 255, 235), 90))
                    g.FillPath(lb, pth);
                // The dark outline and the light line at y+1.5 are drawn after the fills so that
                // they sit on top of them.
                using (var pen = new Pen(Color.FromArgb(230, 40, 56, 6), 1.2f)) g.DrawPath(pen, p);
                using (var pen = new Pen(Color.FromArgb(150, 250, 255, 200))) g.DrawLine(pen, r.X + 8, r.Y + 1.5f, r.Right - 8, r.Y + 1.5f);
                // A pressed button moves its text down 1.5 px. The light copy is drawn 1.2 px
                // lower first, so the dark text drawn on top keeps a bright edge underneath.
                float dy = down ? 1.5f : 0f;
                // тень текста (под буквой, со сдвигом вниз), затем текст
                DrawSpacedCentered(g, label, _fPlay, Color.FromArgb(110, 240, 255, 150), new RectangleF(r.X, r.Y + 1.2f, r.Width, r.Height), 4, dy);
                DrawSpacedCentered(g, label, _fPlay, Color.FromArgb(24, 32, 4), r, 4, dy);
            }
        }

        /// <summary>
        /// Everything up to the hover tint is clipped to the rounded rectangle, which gives the
        /// fill and the image round corners. The clip is restored before NeonPath so the outer glow
        /// is not cut off.
        /// </summary>
        private void DrawSocial(Graphics g, Btn b, bool hot) {
            RectangleF r = b.R;
            using (var p = RoundRect(r, 5)) {
                GraphicsState s = g.Save();
                g.SetClip(p, CombineMode.Intersect);
                if (b.Icon == "discord") {   // белый логотип на фиолетовой кнопке
                    using (var lb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.FromArgb(114, 128, 250), Color.FromArgb(72, 84, 214), 90))
                        g.FillRectangle(lb, r);
                    var ico = Assets.Img("ico_discord.png");
                    // The three zero colour rows drop the source RGB, and the last row adds 1 to
                    // R, G and B, so every pixel becomes white. The fourth row copies the source
                    // alpha.
                    if (ico != null) {
                        // чёрный → белый, прозрачность сохраняется
                        var cm = new System.Drawing.Imaging.ColorMatrix(new[] {
                            new float[]{0,0,0,0,0}, new float[]{0,0,0,0,0}, new float[]{0,0,0,0,0},
                            new float[]{0,0,0,1,0}, new float[]{1,1,1,0,1}});
                        using (var ia = new System.Drawing.Imaging.ImageAttributes()) {
                            ia.SetColorMatrix(cm);
                            // The icon is drawn 16 px wide with its height scaled to keep the
                            // aspect ratio. The three points give the destination's upper-left,
                            // upper-right and lower-left corners, centred in r.
                            float w = 16, h = 16f * ico.Height / ico.Width;
                            g.DrawImage(ico, new PointF[] { new PointF(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2),
                                new PointF(r.X + (r.Width + w) / 2, r.Y + (r.Height - h) / 2), new PointF(r.X + (r.Width - w) / 2, r.Y + (r.Height + h) / 2) },
                                new RectangleF(0, 0, ico.Width, ico.Height), GraphicsUnit.Pixel, ia);
                        }
                    }
                } else {
                    var ico = Assets.Img(b.Icon);
                    // Other icons are stretched 1 px past every edge, so the clip trims any
                    // border.
                    if (ico != null) g.DrawImage(ico, new RectangleF(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2));
                }
                // The hover tint is painted while the clip is still active, so it stays inside the
                // rounded shape.
                if (hot) using (var br = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(br, r);
                g.Restore(s);
                if (hot) NeonPath(g, p, Brand.Cyan, Brand.CyanCore, 0.5f);
            }
        }

        /// <summary>
        /// The tick is built from points placed as fractions of the box, so it scales to both the
        /// 16 px and the 14 px boxes. An unchecked box has a dark fill, and its outline turns cyan
        /// on hover.
        /// </summary>
        private void DrawCheckBox(Graphics g, RectangleF box, bool on, bool hot) {
            using (var p = RoundRect(box, 3)) {
                if (on) {
                    using (var lb = new LinearGradientBrush(new RectangleF(box.X, box.Y - 1, box.Width, box.Height + 2), Brand.LimeTop, Brand.Lime, 90)) g.FillPath(lb, p);
                    using (var pen = new Pen(Color.FromArgb(24, 32, 4), 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(pen, new[] { new PointF(box.X + box.Width * 0.24f, box.Y + box.Height * 0.52f),
                            new PointF(box.X + box.Width * 0.43f, box.Y + box.Height * 0.72f), new PointF(box.X + box.Width * 0.78f, box.Y + box.Height * 0.3f) });
                } else {
                    using (var fill = new SolidBrush(Color.FromArgb(160, 0, 0, 0))) g.FillPath(fill, p);
                    using (var pen = new Pen(hot ? Brand.Cyan : Color.FromArgb(150, Brand.Muted), 1.2f)) g.DrawPath(pen, p);
                }
            }
        }

        // ------------------------------------------------------------------ подвал / тост — рисунок
        private void DrawFooterText(Graphics g) {
            float cy = 674;
            using (var br = new SolidBrush(Color.FromArgb(160, Brand.Muted))) g.DrawString(VersionText(), _fSmall, br, 24, cy - _fSmall.GetHeight(g) / 2f + 0.5f, StringFormat.GenericTypographic);
            string cp = CopyrightText(); float cpW = Measure(g, cp, _fSmall);
            using (var br = new SolidBrush(Brand.Muted)) g.DrawString(cp, _fSmall, br, 1026 - cpW, cy - _fSmall.GetHeight(g) / 2f + 0.5f, StringFormat.GenericTypographic);
        }

        private void DrawToast(Graphics g) {
            if (_toast == null) return;
            // In the last 0.4 s the alpha ramps down linearly, so 0.2 s left gives 127. Once the
            // time has passed, it is clamped to 0.
            double left = (_toastUntil - DateTime.UtcNow).TotalSeconds;
            int a = left < 0.4 ? Math.Max(0, (int)(255d * left / 0.4)) : 255;
            float w = Measure(g, _toast, _fBody) + 40;
            // The toast is the text width plus 40 px of padding wide. It is centred in the
            // ColX/ColW column but never starts left of x 20, and it sits at a fixed y of 598 with
            // a height of 34.
            var r = new RectangleF(Math.Max(20, ColX + (ColW - w) / 2f), 598, w, 34);
            using (var p = RoundRect(r, 5))
            using (var fill = new SolidBrush(Color.FromArgb(a * 240 / 255, 14, 18, 22)))
            using (var pen = new Pen(Color.FromArgb(a * 200 / 255, Brand.Cyan))) { g.FillPath(fill, p); g.DrawPath(pen, p); }
            DrawText(g, _toast, _fBody, Color.FromArgb(a, Brand.Text), r, StringAlignment.Center, false, StringAlignment.Center);
        }
    }
}
