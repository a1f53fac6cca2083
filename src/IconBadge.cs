/*
 * The small labels PieceIcons stamps on a rendered piece icon: the family label at the top left
 * (ROSE, MDWS, OPEN...) in the family's colour, the size (16m) at the bottom right. Letters come
 * from a 3x5 pixel font, scaled with the icon (2x on a 128 icon), each with a dark outline so they
 * read over any picture. Abbrev shortens an id to at most four capitals for the top label.
 */
using System;
using System.Text;
using UnityEngine;

namespace AlviLin
{
    internal static class IconBadge
    {
        // 3x5 glyphs, rows top to bottom, '1' lit.
        private const string Letters =
            "010101111101101" + "110101110101110" + "011100100100011" + "110101101101110" + // A B C D
            "111100110100111" + "111100110100100" + "011100101101011" + "101101111101101" + // E F G H
            "111010010010111" + "001001001101010" + "101101110101101" + "100100100100111" + // I J K L
            "101111111101101" + "110101101101101" + "010101101101010" + "110101110100100" + // M N O P
            "010101101110011" + "110101110101101" + "011100010001110" + "111010010010010" + // Q R S T
            "101101101101111" + "101101101101010" + "101101111111101" + "101101010101101" + // U V W X
            "101101010010010" + "111001010100111";                                          // Y Z
        private const string Digits =
            "111101101101111" + "010110010010111" + "110001010100111" + "110001010001110" + // 0 1 2 3
            "101101111001001" + "111100110001110" + "011100111101111" + "111001010010010" + // 4 5 6 7
            "111101111101111" + "111101111001110";                                          // 8 9

        /// <summary>
        /// Draws text into an icon's pixels (rows bottom-up, size x size): at the top left when top,
        /// else at the bottom right. Empty text draws nothing; letters past the icon's width are dropped.
        /// </summary>
        public static void Stamp(Color32[] pixels, int size, string text, bool top, Color color)
        {
            if (string.IsNullOrEmpty(text) || pixels == null || pixels.Length < size * size) return;
            int s = Math.Max(1, size / 64);
            int margin = 2 * s, advance = 4 * s;
            int fit = Math.Min(text.Length, (size - 2 * margin + s) / advance);
            if (fit <= 0) return;
            int width = fit * advance - s;
            int x0 = top ? margin : size - margin - width;
            int y0 = top ? size - margin - 5 * s : margin;

            // Two passes: the outline under every lit cell, then the letters over it.
            Color32 ink = color;
            ink.a = 255;
            Color32 dark = new Color32(12, 10, 20, 230);
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < fit; i++)
                {
                    string glyph = Glyph(text[i]);
                    if (glyph == null) continue;
                    for (int row = 0; row < 5; row++)
                        for (int col = 0; col < 3; col++)
                        {
                            if (glyph[row * 3 + col] != '1') continue;
                            int px = x0 + i * advance + col * s;
                            int py = y0 + (4 - row) * s;
                            if (pass == 0) Fill(pixels, size, px - s, py - s, 3 * s, dark);
                            else Fill(pixels, size, px, py, s, ink);
                        }
                }
        }

        private static string Glyph(char c)
        {
            c = char.ToUpperInvariant(c);
            if (c >= 'A' && c <= 'Z') return Letters.Substring((c - 'A') * 15, 15);
            if (c >= '0' && c <= '9') return Digits.Substring((c - '0') * 15, 15);
            return null;
        }

        private static void Fill(Color32[] pixels, int size, int x, int y, int n, Color32 c)
        {
            for (int dy = 0; dy < n; dy++)
                for (int dx = 0; dx < n; dx++)
                {
                    int px = x + dx, py = y + dy;
                    if (px >= 0 && px < size && py >= 0 && py < size) pixels[py * size + px] = c;
                }
        }

        /// <summary>
        /// An id as a badge of at most four capitals: short ids whole (rose: ROSE), longer ones
        /// as their first letter and the consonants after it (meadows: MDWS, starfield: STRF).
        /// </summary>
        public static string Abbrev(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string word = id.Replace("_", "").ToUpperInvariant();
            if (word.Length <= 4) return word;
            var sb = new StringBuilder(4);
            sb.Append(word[0]);
            for (int i = 1; i < word.Length && sb.Length < 4; i++)
                if ("AEIOU".IndexOf(word[i]) < 0) sb.Append(word[i]);
            return sb.ToString();
        }
    }
}
