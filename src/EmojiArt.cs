/*
 * Finds a fixed set of emoji sequences inside ordinary strings and paints each one as vector
 * shapes, so layout and editing treat an emoji as a single unit. MatchAt is the one tokenizer.
 * Contains, MeasureLine, DrawLine, WrapRich and Backspace all walk a string by asking it for the
 * longest token at each position, and otherwise step over one UTF-16 char or a surrogate pair. A
 * matched token always advances layout by exactly emSize, so MeasureLine, WrapRich and DrawLine
 * agree on widths. Draw sets up a 100-by-100 design grid through translate and scale, then layers
 * private helpers onto it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Ls {
    // Vector emoji. Each glyph is drawn from rounded rectangles, circles,
    // ellipses and curves on a 100x100 grid scaled to the requested size,
    // so no emoji font or bundled artwork is needed.
    internal static class EmojiArt {
        /// <summary>
        /// The position of each entry is its case number in Draw's switch, so inserting or
        /// reordering entries changes which picture a token gets. Entries differ in UTF-16 length,
        /// because some are surrogate pairs and one is a base char plus U+FE0F, which is why
        /// matching compares by each token's own length.
        /// </summary>
        internal static readonly string[] Tokens = new string[] {
            "😀", "😁", "😂", "🤣", "😊", "😍", "😘", "😎", "🤔", "😅", "😭", "😡",
            "👍", "👎", "👌", "🙏", "💪", "❤\uFE0F", "🔥", "✨", "🎉", "💡",
            "😴", "🌹"
        };

        /// <summary>
        /// Shared palette for the helpers below; one-off tones are built inline where they are
        /// used.
        /// </summary>
        private static readonly Color Yellow = Color.FromArgb(255, 204, 77);
        private static readonly Color Shade  = Color.FromArgb(232, 183, 60);
        private static readonly Color Ink    = Color.FromArgb(92, 58, 0);
        private static readonly Color Tongue = Color.FromArgb(232, 91, 110);
        private static readonly Color BlushC = Color.FromArgb(246, 140, 140);
        private static readonly Color TearC  = Color.FromArgb(91, 169, 233);
        private static readonly Color Red    = Color.FromArgb(232, 59, 59);
        private static readonly Color Dark   = Color.FromArgb(45, 45, 45);
        private static readonly Color Skin   = Color.FromArgb(255, 216, 168);
        private static readonly Color SkinS  = Color.FromArgb(232, 188, 138);
        private static readonly Color Green  = Color.FromArgb(76, 175, 80);
        private static readonly Color Gold   = Color.FromArgb(255, 201, 60);

        internal static int MatchAt(string s, int pos, out int len) {
            len = 0;
            int best = -1, bestLen = 0;
            for (int i = 0; i < Tokens.Length; i++) {
                string t = Tokens[i];
                // The bounds check keeps CompareOrdinal from reading past the end of s when a
                // token is longer than the remaining text.
                if (pos + t.Length <= s.Length && string.CompareOrdinal(s, pos, t, 0, t.Length) == 0) {
                    if (t.Length > bestLen) { best = i; bestLen = t.Length; }
                    // Once the full form has matched, its bare form is shorter and could never
                    // win, so the bare check is skipped.
                    continue;
                }
                // Also accept a token written without its trailing variation selector.
                if (t.Length > 1 && t[t.Length - 1] == '\uFE0F') {
                    int bare = t.Length - 1;
                    // Requiring bare > bestLen stops a shorter bare match from displacing a longer
                    // match that was already found.
                    if (pos + bare <= s.Length && string.CompareOrdinal(s, pos, t, 0, bare) == 0 && bare > bestLen) {
                        best = i; bestLen = bare;
                    }
                }
            }
            // On no match len stays 0, so callers must test the returned index before advancing by
            // len; the callers in this class do.
            len = bestLen;
            return best;
        }

        internal static bool Contains(string s) {
            // Tries every char index, so it costs positions times tokens comparisons; an empty
            // string skips the loop and yields false.
            for (int i = 0; i < s.Length; i++) {
                int len;
                if (MatchAt(s, i, out len) >= 0) return true;
            }
            return false;
        }

        // Width of a line that may mix emoji and ordinary text.
        internal static float MeasureLine(Graphics g, string s, Font f, float emSize) {
            // Each token adds exactly emSize whatever the font. Other text is measured one unit
            // per MeasureString call and summed, which can differ from measuring the whole string
            // in one call. DrawLine advances by the same amounts, so both must change together.
            float w = 0;
            int i = 0;
            while (i < s.Length) {
                int len;
                // A match always has len of at least 1, so the loop always advances.
                if (MatchAt(s, i, out len) >= 0) { w += emSize; i += len; continue; }
                // IsSurrogatePair returns false at the last index, so a lone trailing high
                // surrogate is measured as one char without an out-of-range read.
                string ch = char.IsSurrogatePair(s, i) ? s.Substring(i, 2) : s[i].ToString();
                w += g.MeasureString(ch, f).Width;
                i += ch.Length;
            }
            return w;
        }

        /// <summary>
        /// Paints left to right from (x, y) and returns the total advance, which matches
        /// MeasureLine for the same string, font and emSize. One text brush serves the whole line
        /// and is disposed when the loop ends.
        /// </summary>
        internal static float DrawLine(Graphics g, string s, Font f, Color c, float x, float y, float emSize, float lineH) {
            float x0 = x;
            int i = 0;
            using (SolidBrush br = new SolidBrush(c)) {
                while (i < s.Length) {
                    int len;
                    int idx = MatchAt(s, i, out len);
                    if (idx >= 0) {
                        // Centres the emoji box vertically in the line and lifts it one unit; with
                        // lineH 20 and emSize 16, ey = y + 2 - 1 = y + 1.
                        float ey = y + (lineH - emSize) / 2f - 1f;
                        // Draw saves and restores the graphics state, so its transform and
                        // smoothing do not carry over to the DrawString calls that follow.
                        Draw(g, idx, new RectangleF(x, ey, emSize, emSize));
                        x += emSize; i += len; continue;
                    }
                    string ch = char.IsSurrogatePair(s, i) ? s.Substring(i, 2) : s[i].ToString();
                    g.DrawString(ch, f, br, x, y);
                    // Advancing by the measured width rather than a fixed step keeps the drawn
                    // positions in step with MeasureLine.
                    x += g.MeasureString(ch, f).Width;
                    i += ch.Length;
                }
            }
            return x - x0;
        }

        // Word wrap that never cuts an emoji in half and measures it as full size.
        internal static List<string> WrapRich(Graphics g, string text, Font f, int maxW, float emSize) {
            // Always returns at least one line, and null or empty input gives a single empty line.
            // Each '\n'-separated block is wrapped on its own and adds at least one line, so blank
            // lines in the text are kept.
            List<string> outp = new List<string>();
            if (string.IsNullOrEmpty(text)) { outp.Add(string.Empty); return outp; }
            string[] blocks = text.Split('\n');
            for (int bI = 0; bI < blocks.Length; bI++) {
                string block = blocks[bI];
                List<string> units = new List<string>();
                int p = 0;
                // Cuts the block into indivisible units (whole tokens, surrogate pairs or single
                // chars), so a break can never fall inside one.
                while (p < block.Length) {
                    int len;
                    int idx = MatchAt(block, p, out len);
                    if (idx >= 0) { units.Add(block.Substring(p, len)); p += len; }
                    else { string ch = char.IsSurrogatePair(block, p) ? block.Substring(p, 2) : block[p].ToString(); units.Add(ch); p += ch.Length; }
                }
                string cur = string.Empty;
                for (int u = 0; u < units.Count; u++) {
                    string w = units[u];
                    string test = cur + w;
                    // The whole candidate line is measured again for each unit, so the work grows
                    // with the square of the line length.
                    float tw = MeasureLine(g, test, f, emSize);
                    // Requiring cur to be non-empty means a single unit wider than maxW still
                    // lands on a line of its own instead of emitting an empty line.
                    if (tw > maxW && cur.Length > 0) {
                        // Breaks at the last space, and that space is dropped. For example, cur
                        // "hello wor" plus an overflowing "l" emits "hello" and keeps "worl". With
                        // brk at 0 or none, or when the new unit is itself a space, cur is emitted
                        // whole and the next line starts with w.
                        int brk = cur.LastIndexOf(' ');
                        if (brk > 0 && w != " ") {
                            outp.Add(cur.Substring(0, brk));
                            cur = cur.Substring(brk + 1) + w;
                        } else {
                            outp.Add(cur); cur = w;
                        }
                    } else cur = test;
                }
                // The rest of each block is emitted even when empty, which is what keeps
                // consecutive newlines as blank lines.
                outp.Add(cur);
            }
            return outp;
        }

        // Removes one whole unit: an emoji, a surrogate pair, or a single char.
        internal static string Backspace(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            for (int i = 0; i < s.Length; i++) {
                int len;
                if (MatchAt(s, i, out len) >= 0 && i + len == s.Length) return s.Substring(0, i);
            }
            // Only the last char is checked, and it is taken to be paired with the char before it.
            if (s.Length >= 2 && char.IsLowSurrogate(s[s.Length - 1])) return s.Substring(0, s.Length - 2);
            return s.Substring(0, s.Length - 1);
        }

        /// <summary>
        /// Layers helpers in call order, and later shapes paint over earlier ones, so Face comes
        /// before eyes and mouth. An index outside 0 to 23 matches no case and draws nothing. The
        /// transform maps grid units onto r: for r at (10, 20) sized 16 by 16 the scale is 0.16, so
        /// grid point (50, 50) lands at (18, 28). Restore sits in finally, so transform and
        /// smoothing come back even if a helper throws.
        /// </summary>
        internal static void Draw(Graphics g, int index, RectangleF r) {
            GraphicsState st = g.Save();
            try {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TranslateTransform(r.X, r.Y);
                // Width and height are scaled separately, so a non-square r stretches the glyph.
                g.ScaleTransform(r.Width / 100f, r.Height / 100f);
                switch (index) {
                    case 0:  Face(g); Eyes(g, 0); Mouth(g, 1); break;   // 😀
                    case 1:  Face(g); Eyes(g, 1); Mouth(g, 1); break;   // 😁
                    case 2:  Face(g); Eyes(g, 1); Mouth(g, 2); Tears(g); break; // 😂
                    case 3:  Face(g); Eyes(g, 6); Mouth(g, 2); Tears(g); break; // 🤣
                    case 4:  Face(g); Eyes(g, 0); Mouth(g, 0); Blush(g); break; // 😊
                    case 5:  Face(g); Eyes(g, 2); Mouth(g, 0); break;   // 😍
                    case 6:  Face(g); Eyes(g, 3); Mouth(g, 3); FlyHeart(g); break; // 😘
                    case 7:  Face(g); Eyes(g, 4); Mouth(g, 0); break;   // 😎
                    case 8:  Face(g); Eyes(g, 9); Mouth(g, 4); break;   // 🤔
                    case 9:  Face(g); Eyes(g, 1); Mouth(g, 1); Sweat(g); break; // 😅
                    case 10: Face(g); Eyes(g, 8); Mouth(g, 2); Tears(g, true); break; // 😭
                    case 11: Face(g); Eyes(g, 7); Mouth(g, 5); AngryMark(g); break; // 😡
                    case 12: Thumb(g, true); break;                     // 👍
                    case 13: Thumb(g, false); break;                    // 👎
                    case 14: OkSign(g); break;                          // 👌
                    case 15: Pray(g); break;                            // 🙏
                    case 16: Muscle(g); break;                          // 💪
                    case 17: HeartBig(g); break;                        // ❤️
                    case 18: Fire(g); break;                            // 🔥
                    case 19: Sparkles(g); break;                        // ✨
                    case 20: Party(g); break;                           // 🎉
                    case 21: Bulb(g); break;                            // 💡
                    case 22: Face(g); Eyes(g, 5); Mouth(g, 6); SleepZ(g); break; // 😴
                    case 23: Rose(g); break;                            // 🌹
                }
            } finally { g.Restore(st); }
        }

        private static void Face(Graphics g) {
            // The shade ellipse sits 4 units lower and is drawn first, so the yellow one covers
            // all of it except a darker band along the lower edge.
            using (SolidBrush sh = new SolidBrush(Shade)) g.FillEllipse(sh, 6, 10, 88, 86);
            using (SolidBrush y = new SolidBrush(Yellow)) g.FillEllipse(y, 6, 6, 88, 88);
        }

        private static void Eyes(Graphics g, int type) {
            // An unknown type matches no case and draws nothing. Features sit symmetrically about
            // x = 50, with the left eye near x 26 to 42 and the right near 58 to 74.
            switch (type) {
                case 0: { // dots
                    using (SolidBrush b = new SolidBrush(Ink)) {
                        g.FillEllipse(b, 28, 38, 11, 16);
                        g.FillEllipse(b, 61, 38, 11, 16);
                    }
                    break;
                }
                case 1: { // happy arcs ^ ^
                    using (Pen p = new Pen(Ink, 5f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(26, 54, 34, 45); gp.AddLine(34, 45, 42, 54);
                            gp.AddLine(58, 54, 66, 45); gp.AddLine(66, 45, 74, 54);
                            g.DrawPath(p, gp);
                        }
                    }
                    break;
                }
                case 2: { // hearts
                    using (SolidBrush b = new SolidBrush(Red)) {
                        // Heart returns a new path that the caller owns, so each one is disposed
                        // right after filling.
                        using (GraphicsPath gp = Heart(34, 48, 20, 19)) g.FillPath(b, gp);
                        using (GraphicsPath gp2 = Heart(66, 48, 20, 19)) g.FillPath(b, gp2);
                    }
                    break;
                }
                case 3: { // wink: one arc, one dot
                    using (Pen p = new Pen(Ink, 5f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(26, 52, 34, 45); gp.AddLine(34, 45, 42, 52);
                            g.DrawPath(p, gp);
                        }
                    }
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillEllipse(b, 61, 38, 11, 16);
                    break;
                }
                case 4: { // sunglasses
                    using (SolidBrush b = new SolidBrush(Dark)) {
                        Round(g, b, 20, 38, 28, 19, 7);
                        Round(g, b, 52, 38, 28, 19, 7);
                        // The bridge spans x 46 to 54, overlapping both lenses (20 to 48 and 52 to
                        // 80) so they join.
                        g.FillRectangle(b, 46, 43, 8, 4);
                    }
                    break;
                }
                case 5: { // closed, sleeping
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(26, 48, 34, 53); gp.AddLine(34, 53, 42, 48);
                            gp.AddLine(58, 48, 66, 53); gp.AddLine(66, 53, 74, 48);
                            g.DrawPath(p, gp);
                        }
                    }
                    break;
                }
                case 6: { // closed
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(27, 43, 38, 50); gp.AddLine(38, 50, 27, 57);
                            gp.AddLine(73, 43, 62, 50); gp.AddLine(62, 50, 73, 57);
                            g.DrawPath(p, gp);
                        }
                    }
                    break;
                }
                case 7: { // angry: slanted brows, small dots
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(26, 37, 43, 45); gp.AddLine(57, 45, 74, 37);
                            g.DrawPath(p, gp);
                        }
                    }
                    using (SolidBrush b = new SolidBrush(Ink)) {
                        g.FillEllipse(b, 31, 46, 9, 12); g.FillEllipse(b, 60, 46, 9, 12);
                    }
                    break;
                }
                case 8: { // closed, crying
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(26, 46, 34, 52); gp.AddLine(34, 52, 42, 46);
                            gp.AddLine(58, 46, 66, 52); gp.AddLine(66, 52, 74, 46);
                            g.DrawPath(p, gp);
                        }
                    }
                    break;
                }
                case 9: { // one eye open with raised brow
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillEllipse(b, 60, 42, 10, 14);
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddLine(26, 50, 34, 44); gp.AddLine(34, 44, 42, 50);
                            g.DrawPath(p, gp);
                        }
                        using (GraphicsPath gp2 = new GraphicsPath()) {
                            gp2.AddLine(56, 34, 72, 38);
                            g.DrawPath(p, gp2);
                        }
                    }
                    break;
                }
            }
        }

        private static void Mouth(Graphics g, int type) {
            // An unknown type draws nothing. Each mouth sits below the eyes, roughly y 58 to 88.
            switch (type) {
                case 0: { // smile arc
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            // GDI+ arc angles run clockwise from the positive x-axis with y
                            // pointing down, so a start of 20 and sweep of 140 covers the lower
                            // half of the ellipse, a smile; the frown below uses 200 to 340, the
                            // upper half.
                            gp.AddArc(32, 58, 36, 26, 20, 140);
                            g.DrawPath(p, gp);
                        }
                    }
                    break;
                }
                case 1: { // open grin
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillEllipse(b, 30, 60, 40, 24);
                    // The white bar covers the top of the dark ellipse and reads as teeth; it is 4
                    // units narrower so dark edges stay on both sides.
                    using (SolidBrush w = new SolidBrush(Color.White)) g.FillRectangle(w, 32, 61, 36, 11);
                    break;
                }
                case 2: { // tongue out
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillEllipse(b, 34, 61, 32, 26);
                    // The tongue is drawn after and inside the lower part of the dark mouth, so it
                    // must follow it.
                    using (SolidBrush t = new SolidBrush(Tongue)) g.FillEllipse(t, 42, 76, 16, 9);
                    break;
                }
                case 3: { // kiss
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillEllipse(b, 42, 64, 16, 12);
                    break;
                }
                case 4: { // neutral
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        g.DrawLine(p, 40, 70, 60, 70);
                    }
                    break;
                }
                case 5: { // frown
                    using (Pen p = new Pen(Ink, 4f)) {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        using (GraphicsPath gp = new GraphicsPath()) {
                            gp.AddArc(32, 64, 36, 24, 200, 140);
                            g.DrawPath(p, gp);
                        }
                    }
                    break;
                }
                case 6: { // small o
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillEllipse(b, 45, 66, 12, 12);
                    break;
                }
            }
        }

        private static void Blush(Graphics g) {
            using (SolidBrush b = new SolidBrush(BlushC)) {
                g.FillEllipse(b, 14, 58, 16, 10);
                g.FillEllipse(b, 70, 58, 16, 10);
            }
        }

        /// <summary>
        /// The default small tears are used for the laughing faces; stream = true gives the taller
        /// drops used for the crying face.
        /// </summary>
        private static void Tears(Graphics g) { Tears(g, false); }

        private static void Tears(Graphics g, bool stream) {
            using (SolidBrush b = new SolidBrush(TearC)) {
                if (stream) {
                    g.FillEllipse(b, 18, 50, 10, 18);
                    g.FillEllipse(b, 72, 50, 10, 18);
                } else {
                    g.FillEllipse(b, 16, 46, 10, 15);
                    g.FillEllipse(b, 74, 46, 10, 15);
                }
            }
        }

        private static void FlyHeart(Graphics g) {
            using (SolidBrush b = new SolidBrush(Red)) {
                // Heart centred at (84, 24) with width 22 reaches x of about 96, so it stays
                // inside the grid near the top-right edge.
                using (GraphicsPath gp = Heart(84, 24, 22, 20)) g.FillPath(b, gp);
            }
        }

        private static void Sweat(Graphics g) {
            using (SolidBrush b = new SolidBrush(TearC)) g.FillEllipse(b, 78, 14, 12, 17);
        }

        private static void AngryMark(Graphics g) {
            using (Pen p = new Pen(Red, 3f)) {
                // Two red strokes crossing at (23, 27) near the top-left of the face.
                g.DrawLine(p, 18, 22, 28, 32);
                g.DrawLine(p, 28, 22, 18, 32);
            }
        }

        private static void SleepZ(Graphics g) {
            using (Pen p = new Pen(Ink, 3f)) {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // Top bar, diagonal and bottom bar trace a Z in the top-right corner.
                g.DrawLine(p, 72, 10, 86, 10);
                g.DrawLine(p, 86, 10, 72, 26);
                g.DrawLine(p, 72, 26, 86, 26);
            }
        }

        private static void Thumb(Graphics g, bool up) {
            GraphicsState st = g.Save();
            // For thumbs-down, translating by 100 and then scaling y by -1 maps y to 100 - y, so
            // the thumb top at y 14 lands at 86. The inner Save and Restore undo only this flip
            // and keep Draw's scale.
            if (!up) { g.TranslateTransform(0, 100); g.ScaleTransform(1, -1); }
            // The shaded fist goes first, then the lighter raised thumb over it, then a crease
            // line.
            using (SolidBrush sl = new SolidBrush(SkinS)) Round(g, sl, 30, 42, 42, 50, 11);
            using (SolidBrush s = new SolidBrush(Skin)) Round(g, s, 40, 14, 20, 46, 9);
            using (Pen p = new Pen(Color.FromArgb(205, 160, 120), 2f)) g.DrawLine(p, 51, 44, 51, 86);
            g.Restore(st);
        }

        private static void OkSign(Graphics g) {
            // The ring is a thick stroked ellipse; the three finger bars drawn after it overlap
            // its top.
            using (Pen p = new Pen(Skin, 11f)) {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                g.DrawEllipse(p, 30, 46, 40, 36);
            }
            using (SolidBrush s = new SolidBrush(Skin)) {
                Round(g, s, 36, 18, 10, 34, 5);
                Round(g, s, 47, 12, 10, 40, 5);
                Round(g, s, 58, 20, 10, 32, 5);
            }
        }

        private static void Pray(Graphics g) {
            // Left palm 26 to 48 and right palm 52 to 74 leave a gap at x 50 where the seam line
            // is drawn.
            using (SolidBrush s = new SolidBrush(Skin)) Round(g, s, 26, 26, 22, 58, 10);
            using (SolidBrush sl = new SolidBrush(SkinS)) Round(g, sl, 52, 26, 22, 58, 10);
            using (Pen p = new Pen(Color.FromArgb(205, 160, 120), 2f)) g.DrawLine(p, 50, 32, 50, 80);
        }

        private static void Muscle(Graphics g) {
            // A forearm bar, a bicep circle and a fist circle overlap into one skin shape; the
            // shaded arc then outlines the bicep.
            using (SolidBrush s = new SolidBrush(Skin)) {
                Round(g, s, 14, 56, 52, 30, 14);
                g.FillEllipse(s, 36, 26, 40, 40);
                g.FillEllipse(s, 68, 52, 24, 24);
            }
            using (Pen p = new Pen(SkinS, 3f)) g.DrawArc(p, 40, 34, 30, 26, 200, 140);
        }

        private static void HeartBig(Graphics g) {
            using (SolidBrush b = new SolidBrush(Red)) {
                // For Heart(50, 54, 80, 72) the top is at about 23.8 and the tip at 90; the
                // half-transparent white ellipse adds a highlight on the upper left lobe.
                using (GraphicsPath gp = Heart(50, 54, 80, 72)) g.FillPath(b, gp);
            }
            using (SolidBrush hl = new SolidBrush(Color.FromArgb(150, 255, 255, 255)))
                g.FillEllipse(hl, 30, 32, 18, 11);
        }

        private static void Fire(Graphics g) {
            using (GraphicsPath gp = new GraphicsPath()) {
                // Three Bezier curves trace the flame outline, which CloseFigure closes. The
                // gradient's 90-degree angle runs downward over the 20, 10, 60, 80 box, from
                // yellow at the top to orange at the bottom, and the pale ellipse is the core.
                gp.AddBezier(50, 8, 74, 34, 84, 58, 72, 80);
                gp.AddBezier(64, 94, 36, 94, 28, 80, 28, 80);
                gp.AddBezier(16, 58, 32, 34, 50, 8, 50, 8);
                gp.CloseFigure();
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(20, 10, 60, 80),
                        Color.FromArgb(255, 220, 70), Color.FromArgb(255, 90, 20), 90f)) g.FillPath(b, gp);
            }
            using (SolidBrush c = new SolidBrush(Color.FromArgb(255, 245, 180)))
                g.FillEllipse(c, 42, 58, 18, 26);
        }

        private static void Sparkles(Graphics g) {
            using (SolidBrush b = new SolidBrush(Gold)) {
                // Each eight-point polygon alternates outer tips with inner points to form a
                // four-pointed star: a large one centred at (50, 50) and a small one at (82, 24).
                g.FillPolygon(b, new PointF[] {
                    new PointF(50, 6), new PointF(57, 43), new PointF(94, 50), new PointF(57, 57),
                    new PointF(50, 94), new PointF(43, 57), new PointF(6, 50), new PointF(43, 43)
                });
                g.FillPolygon(b, new PointF[] {
                    new PointF(82, 8), new PointF(85, 21), new PointF(98, 24), new PointF(85, 27),
                    new PointF(82, 40), new PointF(79, 27), new PointF(66, 24), new PointF(79, 21)
                });
            }
        }

        private static void Party(Graphics g) {
            // Rotates about the grid centre by translating there, rotating and translating back.
            // Restoring before the confetti keeps those squares axis-aligned.
            GraphicsState st = g.Save();
            g.TranslateTransform(50, 50);
            g.RotateTransform(-28);
            g.TranslateTransform(-50, -50);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 90, 200))) {
                g.FillPolygon(b, new PointF[] {
                    new PointF(26, 88), new PointF(42, 50), new PointF(72, 60), new PointF(56, 96)
                });
                using (SolidBrush gl = new SolidBrush(Color.FromArgb(255, 215, 80)))
                    g.FillPolygon(gl, new PointF[] { new PointF(33, 75), new PointF(63, 83), new PointF(59, 92), new PointF(29, 84) });
            }
            g.Restore(st);
            // Colours cycle with i % 5 over the 10 confetti squares, and each row of dots gives
            // one square's top-left corner.
            Color[] cols = new Color[] { Red, Gold, Color.FromArgb(80, 170, 230), Green, Color.FromArgb(200, 100, 200) };
            int[,] dots = new int[,] { {60,18}, {76,30}, {84,14}, {68,42}, {90,40}, {54,10}, {78,54}, {92,58}, {64,30}, {88,26} };
            for (int i = 0; i < 10; i++) {
                using (SolidBrush b = new SolidBrush(cols[i % cols.Length])) g.FillRectangle(b, dots[i, 0], dots[i, 1], 6, 6);
            }
        }

        private static void Bulb(Graphics g) {
            // Five short rays sit around the bulb without touching it; the glass spans y 18 to 62
            // and the first ray ends at 12.
            using (Pen p = new Pen(Gold, 3f)) {
                g.DrawLine(p, 50, 4, 50, 12);
                g.DrawLine(p, 22, 16, 28, 22);
                g.DrawLine(p, 78, 16, 72, 22);
                g.DrawLine(p, 14, 44, 22, 44);
                g.DrawLine(p, 86, 44, 78, 44);
            }
            using (SolidBrush b = new SolidBrush(Gold)) g.FillEllipse(b, 28, 18, 44, 44);
            using (SolidBrush hl = new SolidBrush(Color.FromArgb(255, 245, 170))) g.FillEllipse(hl, 34, 22, 18, 14);
            // Three socket bands of width 24, 20 and 16 step down under the glass.
            using (SolidBrush socket = new SolidBrush(Color.FromArgb(150, 150, 160))) {
                g.FillRectangle(socket, 38, 60, 24, 8);
                g.FillRectangle(socket, 40, 68, 20, 6);
                g.FillRectangle(socket, 42, 74, 16, 5);
            }
        }

        private static void Rose(Graphics g) {
            // The stem and leaves are drawn first so the bloom, which spans down to y 64, covers
            // the stem's top end at 58.
            using (Pen p = new Pen(Green, 6f)) {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                g.DrawLine(p, 50, 58, 50, 96);
            }
            using (SolidBrush b = new SolidBrush(Green)) {
                g.FillEllipse(b, 18, 68, 26, 13);
                g.FillEllipse(b, 56, 74, 26, 13);
            }
            using (SolidBrush b = new SolidBrush(Red)) {
                g.FillEllipse(b, 26, 26, 48, 38);
                g.FillEllipse(b, 32, 22, 38, 38);
                g.FillEllipse(b, 40, 28, 22, 24);
            }
            // A 260-degree dark arc over the overlapping red ellipses suggests the curl of the
            // petals.
            using (Pen p = new Pen(Color.FromArgb(150, 30, 30), 2f)) g.DrawArc(p, 42, 30, 18, 20, 30, 260);
        }

        // A heart built from two mirrored Bezier curves meeting at the bottom point.
        private static GraphicsPath Heart(float cx, float cy, float w, float h) {
            // The caller owns the returned path and must dispose it. The top sits at cy - 0.42h,
            // the tip at cy + 0.5h and the centre notch at top + 0.22h. For Heart(34, 48, 20, 19)
            // that gives top 40.02, tip 57.5 and notch 44.2, with control points reaching x 34 ±
            // 11.
            GraphicsPath gp = new GraphicsPath();
            float top = cy - h * 0.42f;
            float bot = cy + h * 0.5f;
            gp.AddBezier(cx, bot, cx - w * 0.55f, cy + h * 0.05f, cx - w * 0.5f, top, cx, top + h * 0.22f);
            gp.AddBezier(cx, top + h * 0.22f, cx + w * 0.5f, top, cx + w * 0.55f, cy + h * 0.05f, cx, bot);
            gp.CloseFigure();
            return gp;
        }

        private static void Round(Graphics g, Brush b, float x, float y, float w, float h, float r) {
            // r is the size of each corner arc's bounding box, so the corner radius is r / 2; for
            // example, Round(…, 11) gives a radius of 5.5. The arcs go top-left, top-right,
            // bottom-right, bottom-left; the path joins them with straight edges and CloseFigure
            // adds the left edge, so r should not exceed w or h.
            using (GraphicsPath gp = new GraphicsPath()) {
                gp.AddArc(x, y, r, r, 180, 90);
                gp.AddArc(x + w - r, y, r, r, 270, 90);
                gp.AddArc(x + w - r, y + h - r, r, r, 0, 90);
                gp.AddArc(x, y + h - r, r, r, 90, 90);
                gp.CloseFigure();
                g.FillPath(b, gp);
            }
        }
    }
}
