/*
 * Converts arrays of base-60 digits to text and back in one of three character skins: ganzhi pairs
 * from Radix, a 60-character table, or a 3600-character table that carries two digits per
 * character. The tables and their reverse dictionaries are built on first use and cached in static
 * fields, so Encode, Decode and Detect all share them. Decode and Detect skip whitespace and the
 * punctuation listed in IsNoise. Detect guesses a text's skin so that the result can be passed to
 * Decode.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Xuanji
{
    // 字符皮肤:
    // 0: 干支文     ──一数字一干支
    // 1: 六十字 H60  ──一数字一字
    // 2: 三千六字 H3600 ──两数字一字
    public static class Skin
    {
        /// <summary>
        /// Display names, indexed by the GZ, H60 and H3600 constants below.
        /// </summary>
        public static readonly string[] Names = { "干支文", "六十字皮", "三千六字皮" };

        public const int GZ = 0;
        public const int H60 = 1;
        public const int H3600 = 2;

        // 六十字座次
        private const string H60SET = "的一是在不了有和人这中大为上个国我以要他时来用们生到作地于出就分对成会可主发年动同工也能下过子说产种面而方后多定行学法所";

        /// <summary>
        /// Lazily filled caches; each builder method sets its field once and then returns it
        /// unchanged.
        /// </summary>
        private static char[] _h60;
        private static char[] _h3600;
        private static Dictionary<string, int> _gzRev;
        private static Dictionary<char, int> _h60Rev;
        private static Dictionary<char, int> _h3600Rev;

        public static char[] H60Table()
        {
            if (_h60 == null)
            {
                // Pads with '〇' to 60 entries and cuts at 60, so the table always has exactly 60
                // slots whatever the length of H60SET.
                var list = new List<char>(H60SET.ToCharArray());
                while (list.Count < 60) list.Add('〇');
                _h60 = list.GetRange(0, 60).ToArray();
            }
            return _h60;
        }

        public static char[] H3600Table()
        {
            if (_h3600 != null) return _h3600;
            var list = new List<char>();
            try
            {
                // If code page 936 is unavailable at runtime, the exception is caught and the
                // table is filled by the Unicode loop alone.
                Encoding gb = Encoding.GetEncoding(936);
                // Walks GB2312 double-byte codes row by row (lead bytes B0–F7, trail bytes A1–FE)
                // and keeps each distinct character in the CJK Unified Ideographs block until 3600
                // are collected.
                for (int b1 = 0xB0; b1 <= 0xF7 && list.Count < 3600; b1++)
                    for (int b2 = 0xA1; b2 <= 0xFE && list.Count < 3600; b2++)
                    {
                        string s = gb.GetString(new byte[] { (byte)b1, (byte)b2 });
                        if (s.Length == 1 && s[0] >= '\u4E00' && s[0] <= '\u9FFF' && !list.Contains(s[0]))
                            list.Add(s[0]);
                    }
            }
            catch (Exception) { /* 跳过 gb2312 */ }
            // Tops up from U+4E00 upward, skipping characters already taken, then pads with '〇';
            // the table order must stay fixed, or earlier encoded text decodes to other digits.
            for (int i = 0; i < 4000 && list.Count < 3600; i++)
            {
                char c = (char)(0x4E00 + i);
                if (!list.Contains(c)) list.Add(c);
            }
            while (list.Count < 3600) list.Add('〇');
            _h3600 = list.ToArray();
            return _h3600;
        }

        public static Dictionary<string, int> GzRev()
        {
            if (_gzRev != null) return _gzRev;
            var d = new Dictionary<string, int>();
            // Keys are whatever strings Radix.DigitToGanzhi returns; Decode reads two characters
            // per key, so it relies on each key being two characters long.
            for (int i = 0; i < 60; i++) d[Radix.DigitToGanzhi(i)] = i;
            _gzRev = d;
            return d;
        }

        public static Dictionary<char, int> H60Rev()
        {
            if (_h60Rev != null) return _h60Rev;
            var d = new Dictionary<char, int>();
            char[] t = H60Table();
            // The first index wins for a repeated character, so '〇' padding always decodes to the
            // first padded slot.
            for (int i = 0; i < t.Length; i++) if (!d.ContainsKey(t[i])) d[t[i]] = i;
            _h60Rev = d;
            return d;
        }

        public static Dictionary<char, int> H3600Rev()
        {
            if (_h3600Rev != null) return _h3600Rev;
            var d = new Dictionary<char, int>();
            char[] t = H3600Table();
            for (int i = 0; i < t.Length; i++) if (!d.ContainsKey(t[i])) d[t[i]] = i;
            _h3600Rev = d;
            return d;
        }

        /// <summary>
        /// Decode and Detect ignore whitespace and the listed punctuation, so spaced or punctuated
        /// text still decodes; Encode never emits these characters.
        /// </summary>
        private static bool IsNoise(char c)
        {
            if (char.IsWhiteSpace(c)) return true;
            const string punct = "，。、；：！？…·—－_,.;:!?()（）[]【】<>《》\"'“”‘’";
            return punct.IndexOf(c) >= 0;
        }

        public static string Encode(int[] digits, int skin)
        {
            var sb = new StringBuilder(digits.Length * 2);
            if (skin == GZ) // GZ 干支 (1 数字 = 1 干支)
            {
                for (int i = 0; i < digits.Length; i++) sb.Append(Radix.DigitToGanzhi(digits[i]));
            }
            else if (skin == H60) // H60 (1 数字 = 1 字)
            {
                char[] t = H60Table();
                // Digits are reduced modulo 60, so 61 encodes like 1 and does not round-trip.
                for (int i = 0; i < digits.Length; i++) sb.Append(t[digits[i] % 60]);
            }
            else // H3600 (2 数字 = 1 字)
            {
                char[] t = H3600Table();
                // Digits are taken in pairs; with an odd count the last digit is paired with a 0,
                // so Decode gives it back followed by a 0.
                for (int i = 0; i < digits.Length; i += 2)
                {
                    // Example: digits [1, 2, 3] give 1*60+2 = 62 and 3*60+0 = 180, so two
                    // characters; Decode then returns [1, 2, 3, 0].
                    int v = digits[i] * 60 + (i + 1 < digits.Length ? digits[i + 1] : 0);
                    sb.Append(t[v % 3600]);
                }
            }
            return sb.ToString();
        }

        public static int[] Decode(string text, int skin)
        {
            var digits = new List<int>();
            if (skin == GZ)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++) if (!IsNoise(text[i])) sb.Append(text[i]);
                string s = sb.ToString();
                // Noise is removed first, so ganzhi pairs may be separated by spaces or
                // punctuation, but a pair's two characters are joined regardless.
                if (s.Length % 2 != 0) throw new FormatException("干支文长度必须为偶数");
                Dictionary<string, int> rev = GzRev();
                for (int i = 0; i < s.Length; i += 2)
                {
                    string p = s.Substring(i, 2);
                    if (!rev.ContainsKey(p)) throw new FormatException("非法干支：" + p);
                    digits.Add(rev[p]);
                }
            }
            else if (skin == H60)
            {
                Dictionary<char, int> rev = H60Rev();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (IsNoise(c)) continue;
                    if (!rev.ContainsKey(c)) throw new FormatException("非法字符：" + c);
                    digits.Add(rev[c]);
                }
            }
            else
            {
                Dictionary<char, int> rev = H3600Rev();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (IsNoise(c)) continue;
                    if (!rev.ContainsKey(c)) throw new FormatException("非法字符：" + c);
                    int v = rev[c];
                    // Each character splits back into a high and a low digit, so the output length
                    // is always even.
                    digits.Add(v / 60);
                    digits.Add(v % 60);
                }
            }
            return digits.ToArray();
        }

        public static int Detect(string text)
        {
            int gz = 0, h60 = 0, other = 0;
            Dictionary<string, int> gr = GzRev();
            Dictionary<char, int> hr = H60Rev();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (IsNoise(c)) continue;
                // H60 membership is tested first, so a character in the 60-table counts toward H60
                // even when it also starts a ganzhi pair.
                if (hr.ContainsKey(c)) { h60++; continue; }
                // A ganzhi pair consumes both characters; the second one is read as is, without
                // noise skipping.
                if (i + 1 < text.Length && gr.ContainsKey(c.ToString() + text[i + 1])) { gz++; i++; continue; }
                other++;
            }
            // Any character outside both sets forces H3600. Otherwise the larger count wins, a tie
            // with h60 > 0 goes to H60, and empty or noise-only text falls back to H3600.
            if (other > 0) return H3600;
            if (gz > h60) return GZ;
            if (h60 > 0) return H60;
            return H3600;
        }
    }
}
