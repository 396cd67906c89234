/*
 * Paints the progress parts of the main form: the status and detail text, a row of four
 * statistics, a three-reel slot display with a lever, and a progress bar. ComposeBusy and
 * DrawStats read the live _engine (stage, pause flag, byte and file counters) or the stored
 * _gameRun, and _ui decides which of these feeds the screen. The reel, lever and bar methods only
 * read animation fields (_reelPos, _reelVel, _reelGoal, _jackpotAt, _lever, _phase), so each call
 * paints one frame from their current values. Pens, brushes and paths made here are disposed
 * within the same call, and clipping is saved and restored around the parts that set it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace L2Update
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Checks in a fixed order: restarting, then a missing engine, then pause, then the stage.
        /// The first check that matches decides the status.
        /// </summary>
        void ComposeBusy(out string status, out string detail)
        {
            // Detail starts empty, so every early return and every stage that sets no detail
            // leaves it as an empty string.
            detail = "";
            // _restarting takes priority over a null engine, and both cases give a status with no
            // detail.
            if (_restarting || _engine == null) { status = L.T(_restarting ? "St_Restart" : "St_Config"); return; }
            var e = _engine;
            // Pause is tested before the stage, so a paused run shows the pause text whatever
            // stage it is in.
            if (e.Paused) { status = L.T("St_Paused"); detail = L.T("Det_Paused"); return; }
            switch (e.Stage)
            {
                case Stage.SelfUpdate: status = L.T("St_SelfUpdate"); break;
                case Stage.Mirrors: status = L.T("St_Mirrors"); break;
                case Stage.Manifest: status = L.T("St_Manifest"); break;
                case Stage.Checking: status = L.T("St_Checking"); detail = L.F("Det_Files", e.FilesDone, e.FilesTotal); break;
                case Stage.Downloading:
                // Finished shares the downloading status, so the last file name stays on screen; a
                // null CurrentFile becomes an empty detail.
                case Stage.Finished: status = L.T("St_Downloading"); detail = e.CurrentFile ?? ""; break;
                default: status = L.T("St_Config"); break;
            }
        }

        /// <summary>Ряд пэйлайнов: метка и значение. Неизвестное — тусклый прочерк, а не «0 B».</summary>
        void DrawStats(Graphics g)
        {
            // Every value starts as this dash. The drawing loop compares against the exact dash to
            // dim a group, so a real value must never equal it.
            string l1 = L.T("Stat_Loaded"), v1 = "—";
            string l2 = L.T("Stat_Files"), v2 = "—";
            string l3 = L.T("Stat_Speed"), v3 = "—";
            string l4 = L.T("Stat_Left"), v4 = "—";

            // Live engine numbers are shown only while busy and not during _selfCheck. Idle shows
            // what a pending run would need, and Ready shows the finished run's counts.
            if (_ui == UiState.Busy && _engine != null && !_selfCheck)
            {
                var e = _engine;
                // Interlocked.Read reads the 64-bit counter atomically, so a half-written value is
                // never seen.
                long done = System.Threading.Interlocked.Read(ref e.BytesDone);
                long total = System.Threading.Interlocked.Read(ref e.BytesTotal);
                var st = e.Stage;
                // Mirrors and Manifest are not in this list, so during those stages all four
                // values stay as dashes.
                if (st == Stage.Checking || st == Stage.Downloading || st == Stage.SelfUpdate || st == Stage.Finished)
                {
                    if (st == Stage.Checking) l1 = L.T("Stat_Checked");
                    if (total > 0) v1 = BytesPair(done, total);
                    // The file count is hidden during SelfUpdate even when FilesTotal is set.
                    if (e.FilesTotal > 0 && st != Stage.SelfUpdate) v2 = e.FilesDone + " / " + e.FilesTotal;
                    // Speed and time left appear only above 1024 and while not paused. Time left
                    // is remaining bytes divided by _speed: 10,485,760 left at 2,097,152 passes 5
                    // to L.Duration.
                    if (_speed > 1024 && !e.Paused)
                    {
                        // An L.Index of 2 or more picks the Latin suffix; lower values pick the
                        // Cyrillic one.
                        v3 = L.Bytes((long)_speed) + (L.Index >= 2 ? "/s" : "/с");
                        if (total > done) v4 = L.Duration((total - done) / _speed);
                    }
                }
            }
            else if (_ui == UiState.Idle && _available && _gameRun != null)
            {
                // Idle shows zero done against the pending totals of _gameRun.
                v1 = "0 / " + L.Bytes(_gameRun.PendingBytes);
                v2 = "0 / " + _gameRun.PendingFiles;
            }
            else if (_ui == UiState.Ready && _gameRun != null && !Demo)
            {
                var r = _gameRun;
                if (r.FilesTotal > 0) v2 = r.FilesDone + " / " + r.FilesTotal;
                // Bytes appear only for an Updated outcome with a positive count; otherwise the
                // loaded value stays a dash.
                if (r.Result == Outcome.Updated && r.BytesDone > 0) v1 = L.Bytes(System.Threading.Interlocked.Read(ref r.BytesDone));
            }

            // The three arrays are parallel: group k uses icons[k], labels[k] and values[k].
            var icons = new[] { "dl", "file", "gauge", "clock" };
            var labels = new[] { l1, l2, l3, l4 };
            var values = new[] { v1, v2, v3, v4 };

            float rowY = 360;
            float inset = 60;
            // innerW is the space left for the four groups after the left inset and a 20 px
            // right margin.
            float innerW = Card.Right - 20 - inset;
            float iconSz = 13, iconGap = 6;
            var widths = new float[4];
            var valueWidths = new float[4];
            float sum = 0;
            for (int k = 0; k < 4; k++)
            {
                // Label width covers the text plus its colon and a 4 px gap before the value.
                widths[k] = Measure(g, labels[k] + ":", _fTiny) + 4;
                valueWidths[k] = Measure(g, values[k], _fValue);
                // sum is the width of all four groups packed with no space; the three gaps between
                // them share whatever is left of innerW.
                sum += iconSz + iconGap + widths[k] + valueWidths[k];
            }
            var showLabel = new[] { true, true, true, true };
            // If each of the three gaps would be under 12 px, the first label is dropped. If it is
            // still too narrow, the other three labels go too. For example, innerW 500 and sum 480
            // give 20/3 ≈ 6.7, so label 0 is hidden.
            if ((innerW - sum) / 3 < 12) { showLabel[0] = false; sum -= widths[0]; }
            if ((innerW - sum) / 3 < 12) for (int k = 1; k < 4; k++) { showLabel[k] = false; sum -= widths[k]; }
            // The gap never falls below 10 px, so when even unlabelled groups do not fit, the row
            // runs past innerW instead of overlapping.
            float space = Math.Max(10, (innerW - sum) / 3);

            float x = inset;
            for (int k = 0; k < 4; k++)
            {
                bool empty = values[k] == "—";
                // x already includes the previous gap, so x minus half the gap centres each
                // divider between two groups.
                if (k > 0)
                    using (var divider = new Pen(Brand.Line, 1))
                        g.DrawLine(divider, x - space / 2, rowY + 4, x - space / 2, rowY + 18);
                // Icons of empty groups are drawn at alpha 110, and filled ones at 220.
                DrawGlyph(g, icons[k], new RectangleF(x, rowY + 4, iconSz, iconSz),
                    Color.FromArgb(empty ? 110 : 220, Brand.Cyan), 1.3f);
                x += iconSz + iconGap;
                if (showLabel[k])
                {
                    using (var dim = new SolidBrush(Brand.Muted))
                        g.DrawString(labels[k] + ":", _fTiny, dim, x, rowY + 2.5f, StringFormat.GenericTypographic);
                    x += widths[k];
                }
                using (var val = new SolidBrush(empty ? Brand.Muted : Brand.Text))
                    g.DrawString(values[k], _fValue, val, x, rowY + 1.5f, StringFormat.GenericTypographic);
                // Advances past the value and one gap, ready for the next group's divider and
                // icon.
                x += valueWidths[k] + space;
            }
        }

        /// <summary>
        /// Joins done and total as "done / total" and drops done's last word when it equals
        /// total's. "1.5 MB" and "3.0 MB" give "1.5 / 3.0 MB", while "900 KB" and "1.2 MB" stay
        /// "900 KB / 1.2 MB".
        /// </summary>
        static string BytesPair(long done, long total)
        {
            var a = L.Bytes(done); var b = L.Bytes(total);
            int sa = a.LastIndexOf(' '), sb = b.LastIndexOf(' ');
            // sa > 0 needs a space that is not the first character. Substring(sa) keeps the
            // leading space, so both the space and the word are compared.
            if (sa > 0 && sb > 0 && a.Substring(sa) == b.Substring(sb)) return a.Substring(0, sa) + " / " + b;
            return a + " / " + b;
        }

        // ---------- барабаны-слот и индикаторы ----------

        void DrawReels(Graphics g)
        {
            // Reels start at ReelsX() and 18 px below the card top. reelsW must match the three
            // reels laid out below.
            float x0 = ReelsX();
            float y0 = Card.Y + 18;
            float reelsW = 150;

            // Корпус автомата: скруглённая рама + верхний блик — вместо голых окошек в карточке.
            var box = new RectangleF(x0 - 8, y0 - 8, reelsW + 16, ReelH + 16);
            // The housing reaches 8 px past the reels on every side, and its top highlight is
            // inset 6 px from the rounded corners.
            using (var gp = RoundRect(box, 6f))
            using (var back = new LinearGradientBrush(new RectangleF(box.X, box.Y - 1, box.Width, box.Height + 2),
                       Color.FromArgb(58, 64, 74), Color.FromArgb(14, 16, 20), 90f))
            using (var border = new Pen(Color.FromArgb(200, 0, 0, 0), 1f))
            using (var hi = new Pen(Color.FromArgb(55, 255, 255, 255), 1f))
            {
                g.FillPath(back, gp);
                g.DrawPath(border, gp);
                g.DrawLine(hi, box.X + 6, box.Y + 1.5f, box.Right - 6, box.Y + 1.5f);
            }

            for (int i = 0; i < 3; i++)
            {
                // Reels are 46 px wide on a 52 px pitch, so three of them plus gaps fill the 150
                // px width reelsW.
                var r = new RectangleF(x0 + i * 52, y0, 46, ReelH);
                // Saving before SetClip lets Restore remove this reel's clip before the frame is
                // stroked, so the outline is not cut by the clip.
                var state = g.Save();
                using (var clip = RoundRect(r, 3f)) g.SetClip(clip, CombineMode.Intersect);
                using (var shade = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
                                                           Color.White, Color.White, 90f))
                {
                    // The dark–light–dark blend, symmetric about 0.5, shades the window like a
                    // cylinder lit from the front.
                    shade.InterpolationColors = new ColorBlend
                    {
                        Colors = new[]
                        {
                            Color.FromArgb(108, 102, 90), Color.FromArgb(232, 226, 208),
                            Color.FromArgb(252, 249, 240), Color.FromArgb(232, 226, 208),
                            Color.FromArgb(108, 102, 90),
                        },
                        Positions = new[] { 0f, 0.27f, 0.5f, 0.73f, 1f },
                    };
                    g.FillRectangle(shade, r);
                }
                // Углы цилиндра — в тёмное: настоящая оптика барабана схлопывает края ленты.
                double pos = _reelPos[i];
                // The integer part of _reelPos picks the middle digit and the fraction scrolls it.
                // With pos 12.25, baseIdx is 12 and frac 0.25, so digits 1, 2 and 3 are drawn a
                // quarter of ReelH higher than rest.
                double baseIdx = Math.Floor(pos);
                float frac = (float)(pos - baseIdx);
                // blur rises linearly from 0 at a velocity of 0.08 to 1 at 0.30, then goes through
                // Clamp.
                float blur = Clamp((float)((_reelVel[i] - 0.08) / 0.22));
                for (int j = -1; j < 2; j++)
                {
                    // The double modulo keeps the digit in 0–9 for negative indices: baseIdx −1
                    // gives ((−1 % 10) + 10) % 10 = 9.
                    int digit = (int)(((baseIdx + j) % 10 + 10) % 10);
                    var tr = new RectangleF(r.X, r.Y + (j - frac) * ReelH + 3, r.Width, r.Height);
                    // Only the 7 is drawn in red, which is the symbol the win check below looks
                    // for.
                    Color ink = digit == 7 ? Color.FromArgb(212, 26, 20) : Color.FromArgb(30, 30, 36);
                    if (blur > 0.01f)
                    {
                        // At full blur, two ghost copies sit 14.8 px above and below at alpha 70,
                        // and the main digit fades to half alpha.
                        float smear = 14.8f * blur;
                        var ghost = Color.FromArgb((int)(70f * blur), ink);
                        DrawText(g, digit.ToString(), _fReel, ghost,
                            new RectangleF(tr.X, tr.Y - smear, tr.Width, tr.Height),
                            StringAlignment.Center, false, StringAlignment.Center);
                        DrawText(g, digit.ToString(), _fReel, ghost,
                            new RectangleF(tr.X, tr.Y + smear, tr.Width, tr.Height),
                            StringAlignment.Center, false, StringAlignment.Center);
                        ink = Color.FromArgb((int)(255f * (1f - 0.5f * blur)), ink);
                    }
                    DrawText(g, digit.ToString(), _fReel, ink, tr, StringAlignment.Center, false, StringAlignment.Center);
                }
                // The top and bottom 20 px fades are still inside the reel clip, so they darken
                // the scrolling digits near the edges.
                using (var shadeT = new LinearGradientBrush(new RectangleF(r.X, r.Y, r.Width, 20),
                                                            Color.FromArgb(120, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90f))
                    g.FillRectangle(shadeT, r.X, r.Y, r.Width, 20);
                using (var shadeB = new LinearGradientBrush(new RectangleF(r.X, r.Bottom - 20, r.Width, 20),
                                                            Color.FromArgb(0, 0, 0, 0), Color.FromArgb(120, 0, 0, 0), 90f))
                    g.FillRectangle(shadeB, r.X, r.Bottom - 20, r.Width, 20);
                g.Restore(state);
                using (var path = RoundRect(r, 3f))
                using (var frame = new Pen(Color.FromArgb(220, 0, 0, 0), 1.2f))
                    g.DrawPath(frame, path);
            }

            // Пэйлайн с неоном на «7 7 7»; мигает три секунды после выигрыша.
            bool winNow = _ui == UiState.Ready && !_jackpotPending
                          && Array.TrueForAll(_reelVel, v => v == 0)
                          && Array.TrueForAll(_reelGoal, v => (int)Math.Round(v) % 10 == 7);
            // Time since _jackpotAt drives the pulse of the win line.
            double elapsed = (DateTime.UtcNow - _jackpotAt).TotalSeconds;
            // For 3 s after a win, alpha pulses between 150 and 255 as |sin(6t)|; after that it
            // stays at 200. Without a win it is a dim 60. A negative elapsed also gives a steady
            // 200.
            int lineA = winNow ? (elapsed >= 0 && elapsed < 3
                ? (int)(150 + 105 * Math.Abs(Math.Sin(elapsed * 6))) : 200) : 60;
            float lineY = y0 + ReelH / 2;
            // The wide glow under the line is drawn only on a win, at a quarter of the line's
            // alpha.
            if (winNow)
                using (var glow = new Pen(Color.FromArgb(lineA / 4, Brand.Red), 6)) g.DrawLine(glow, x0 - 4, lineY, x0 + reelsW + 4, lineY);
            using (var line = new Pen(Color.FromArgb(lineA, Brand.Red), 1.4f))
                g.DrawLine(line, x0 - 4, lineY, x0 + reelsW + 4, lineY);

            // The lever starts 8 px right of the reels, which is the housing's right edge.
            DrawLever(g, x0 + reelsW + 8, y0, ReelH);
        }

        void DrawLever(Graphics g, float x, float y0, float h)
        {
            // Рычаг: ось на 0.62 высоты стойки, ручка поворачивается от −78° до 72°.
            float pivY = y0 + h * 0.62f;
            // A 7×18 mount block is centred vertically on the pivot height.
            var mT = new RectangleF(x, pivY - 9, 7, 18);
            using (var gp = RoundRect(mT, 2)) using (var mG = new LinearGradientBrush(
                new RectangleF(mT.X - 1, mT.Y, mT.Width + 2, mT.Height), Color.FromArgb(70, 76, 86), Color.FromArgb(24, 26, 30), 0f))
                g.FillPath(mG, gp);

            // _lever 0 maps to −78° and 1 to 72°, converted to radians. Screen y grows downward,
            // so negative angles point up.
            double ang = (-78f + 150f * _lever) * Math.PI / 180.0;
            float rod = h * 0.62f;
            var pivot = new PointF(x + 9, pivY); // ось справа от опоры
            // Horizontal reach is only 0.28 of the rod, so the knob swings mostly up and down:
            // above the pivot at _lever 0 and below it at 1.
            var end = new PointF(pivot.X + (float)Math.Cos(ang) * rod * 0.28f, pivot.Y + (float)Math.Sin(ang) * rod);
            // A wide dark stroke under a narrower light one gives the rod an outline.
            using (var dark = new Pen(Color.FromArgb(40, 40, 46), 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(dark, pivot, end);
            using (var shine = new Pen(Color.FromArgb(190, 196, 206), 2.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(shine, pivot, end);

            // The knob is 16 px centred on the rod end, and its halo is 3 px larger on every side.
            var knob = new RectangleF(end.X - 8, end.Y - 8, 16, 16);
            using (var halo = new SolidBrush(Color.FromArgb(50, Brand.Red)))
                g.FillEllipse(halo, knob.X - 3, knob.Y - 3, knob.Width + 6, knob.Height + 6);
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(knob);
                // Moving the gradient centre toward the top-left puts the highlight off-centre,
                // which reads as a lit sphere.
                using (var pgb = new PathGradientBrush(path)
                {
                    CenterPoint = new PointF(knob.X + 5.5f, knob.Y + 5), CenterColor = Color.FromArgb(255, 170, 150),
                    SurroundColors = new[] { Color.FromArgb(170, 20, 14) },
                })
                    g.FillPath(pgb, path);
            }
        }

        /// <summary>
        /// v is the filled fraction of the width. indeterminate replaces the fill with a moving
        /// segment, and a v of zero or less leaves only the track.
        /// </summary>
        void DrawBar(Graphics g, RectangleF r, float v, bool indeterminate, bool error)
        {
            using (var gp = RoundRect(r, r.Height / 2))
            using (var track = new SolidBrush(Color.FromArgb(7, 9, 11)))
            using (var pen = new Pen(Brand.Line, 1f))
            {
                g.FillPath(track, gp);
                g.DrawPath(pen, gp);
                var state = g.Save();
                // Clipping to the rounded track keeps the moving segment and the square fills
                // inside the pill shape.
                g.SetClip(gp);
                if (indeterminate)
                {
                    float segW = r.Width * 0.26f;
                    // segX cycles from −0.15 to 1.15 of the width as _phase grows, so the
                    // 0.26-wide segment fully leaves at both ends. _phase 1 gives 0.8 − 0.15 =
                    // 0.65.
                    float segX = (_phase * 0.8f) % 1.3f - 0.15f;
                    var rSeg = new RectangleF(r.X + segX * r.Width - segW / 2, r.Y, segW, r.Height);
                    using (var b = new LinearGradientBrush(new RectangleF(rSeg.X - 1, rSeg.Y, rSeg.Width + 2, rSeg.Height),
                                                           Color.Transparent, Brand.Cyan, 0f))
                    {
                        b.InterpolationColors = new ColorBlend
                        {
                            Colors = new[] { Color.FromArgb(0, Brand.Cyan), Brand.Cyan, Color.FromArgb(0, Brand.Cyan) },
                            Positions = new[] { 0f, 0.5f, 1f },
                        };
                        g.FillRectangle(b, rSeg);
                    }
                }
                else if (v > 0)
                {
                    // Минимальная ширина равна высоте, чтобы скруглённая заливка не схлопывалась.
                    var fill = new RectangleF(r.X, r.Y, Math.Max(r.Height, r.Width * v), r.Height);
                    // error swaps the lime gradient for a dark-to-bright red one.
                    Color c1 = error ? Color.FromArgb(120, 24, 18) : Brand.LimeDark;
                    Color c2 = error ? Brand.Red : Brand.LimeTop;
                    using (var b = new LinearGradientBrush(new RectangleF(fill.X - 1, fill.Y, fill.Width + 2, fill.Height),
                                                           c1, c2, 0f))
                        g.FillRectangle(b, fill);
                    // A white gloss fades out over the top half of the fill.
                    using (var b = new LinearGradientBrush(new RectangleF(fill.X, fill.Y, fill.Width, fill.Height / 2 + 1),
                                                           Color.FromArgb(90, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                        g.FillRectangle(b, fill.X, fill.Y, fill.Width, fill.Height / 2);
                    // The shimmer runs only while busy and not paused; a null engine counts as not
                    // paused.
                    if (_ui == UiState.Busy && (_engine == null || !_engine.Paused))
                    {
                        const float hiW = 90f;
                        // hiX sweeps from fill.X − hiW to the fill's right edge, repeating every
                        // fill.Width + hiW. With a 200 px fill and _phase 1, 170 % 290 = 170, so
                        // hiX = fill.X + 80.
                        float hiX = (fill.X + (_phase * 170) % (fill.Width + hiW)) - hiW;
                        // Intersecting with the fill keeps the shimmer off the empty part of the
                        // track.
                        g.SetClip(fill, CombineMode.Intersect);
                        using (var b = new LinearGradientBrush(new RectangleF(hiX - 1, fill.Y, hiW + 2, fill.Height),
                                                               Color.Transparent, Color.White, 0f))
                        {
                            b.InterpolationColors = new ColorBlend
                            {
                                Colors = new[]
                                {
                                    Color.FromArgb(0, 255, 255, 255),
                                    Color.FromArgb(120, 255, 255, 230),
                                    Color.FromArgb(0, 255, 255, 255),
                                },
                                Positions = new[] { 0f, 0.5f, 1f },
                            };
                            g.FillRectangle(b, new RectangleF(hiX, fill.Y, hiW, fill.Height));
                        }
                    }
                }
                // Restoring here also removes the fill clip added for the shimmer.
                g.Restore(state);
            }
        }
    }
}
