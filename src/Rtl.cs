/*
 * Prepares Arabic text for a text engine that draws each character on its own. Shape first checks
 * the text for any Arabic character. Join then swaps each table letter for the presentation form
 * that fits its neighbours, merging 0x0644 followed by a LamAlef key into one ligature. Finally
 * the line is cut into Arabic and non-Arabic runs. Their order is reversed, and Arabic runs are
 * also reversed character by character, so the string reads right to left when drawn left to
 * right.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LateJoin
{
    // Unity's text engine draws Arabic letters one by one instead of as joined shapes,
    // so the only way for players to read a name is to prepare the text before it is drawn
    internal static class Rtl
    {
        // isolated, final, initial, medial
        private static readonly int[][] Table = new int[][]
        {
            new int[] {0x0621, 0xFE80, 0, 0, 0},
            new int[] {0x0622, 0xFE81, 0xFE82, 0, 0},
            new int[] {0x0623, 0xFE83, 0xFE84, 0, 0},
            new int[] {0x0624, 0xFE85, 0xFE86, 0, 0},
            new int[] {0x0625, 0xFE87, 0xFE88, 0, 0},
            new int[] {0x0626, 0xFE89, 0xFE8A, 0xFE8B, 0xFE8C},
            new int[] {0x0627, 0xFE8D, 0xFE8E, 0, 0},
            new int[] {0x0628, 0xFE8F, 0xFE90, 0xFE91, 0xFE92},
            new int[] {0x0629, 0xFE93, 0xFE94, 0, 0},
            new int[] {0x062A, 0xFE95, 0xFE96, 0xFE97, 0xFE98},
            new int[] {0x062B, 0xFE99, 0xFE9A, 0xFE9B, 0xFE9C},
            new int[] {0x062C, 0xFE9D, 0xFE9E, 0xFE9F, 0xFEA0},
            new int[] {0x062D, 0xFEA1, 0xFEA2, 0xFEA3, 0xFEA4},
            new int[] {0x062E, 0xFEA5, 0xFEA6, 0xFEA7, 0xFEA8},
            new int[] {0x062F, 0xFEA9, 0xFEAA, 0, 0},
            new int[] {0x0630, 0xFEAB, 0xFEAC, 0, 0},
            new int[] {0x0631, 0xFEAD, 0xFEAE, 0, 0},
            new int[] {0x0632, 0xFEAF, 0xFEB0, 0, 0},
            new int[] {0x0633, 0xFEB1, 0xFEB2, 0xFEB3, 0xFEB4},
            new int[] {0x0634, 0xFEB5, 0xFEB6, 0xFEB7, 0xFEB8},
            new int[] {0x0635, 0xFEB9, 0xFEBA, 0xFEBB, 0xFEBC},
            new int[] {0x0636, 0xFEBD, 0xFEBE, 0xFEBF, 0xFEC0},
            new int[] {0x0637, 0xFEC1, 0xFEC2, 0xFEC3, 0xFEC4},
            new int[] {0x0638, 0xFEC5, 0xFEC6, 0xFEC7, 0xFEC8},
            new int[] {0x0639, 0xFEC9, 0xFECA, 0xFECB, 0xFECC},
            new int[] {0x063A, 0xFECD, 0xFECE, 0xFECF, 0xFED0},
            new int[] {0x0641, 0xFED1, 0xFED2, 0xFED3, 0xFED4},
            new int[] {0x0642, 0xFED5, 0xFED6, 0xFED7, 0xFED8},
            new int[] {0x0643, 0xFED9, 0xFEDA, 0xFEDB, 0xFEDC},
            new int[] {0x0644, 0xFEDD, 0xFEDE, 0xFEDF, 0xFEE0},
            new int[] {0x0645, 0xFEE1, 0xFEE2, 0xFEE3, 0xFEE4},
            new int[] {0x0646, 0xFEE5, 0xFEE6, 0xFEE7, 0xFEE8},
            new int[] {0x0647, 0xFEE9, 0xFEEA, 0xFEEB, 0xFEEC},
            new int[] {0x0648, 0xFEED, 0xFEEE, 0, 0},
            new int[] {0x0649, 0xFEEF, 0xFEF0, 0, 0},
            new int[] {0x064A, 0xFEF1, 0xFEF2, 0xFEF3, 0xFEF4}
        };

        /// <summary>
        /// Each row maps the character in its first column to a ligature, isolated then final. Join
        /// uses this table only when 0x0644 is directly followed by that character.
        /// </summary>
        private static readonly int[][] LamAlefTable = new int[][]
        {
            new int[] {0x0622, 0xFEF5, 0xFEF6},
            new int[] {0x0623, 0xFEF7, 0xFEF8},
            new int[] {0x0625, 0xFEF9, 0xFEFA},
            new int[] {0x0627, 0xFEFB, 0xFEFC}
        };

        // harakat are skipped when looking for the neighbouring letters,
        // so they do not break the join between two letters
        private static bool Transparent(char c)
        {
            return c >= 0x064B && c <= 0x0652;
        }

        private static readonly Dictionary<char, char[]> Forms = new Dictionary<char, char[]>();
        private static readonly Dictionary<char, char[]> LamAlef = new Dictionary<char, char[]>();

        /// <summary>
        /// Turns both tables into dictionaries keyed by the first column. Forms[c] holds the
        /// isolated, final, initial and medial forms at indexes 0 to 3, with 0 where the letter
        /// lacks that form.
        /// </summary>
        static Rtl()
        {
            foreach (int[] row in Table)
            {
                Forms[(char)row[0]] = new char[] { (char)row[1], (char)row[2], (char)row[3], (char)row[4] };
            }
            foreach (int[] row in LamAlefTable)
            {
                LamAlef[(char)row[0]] = new char[] { (char)row[1], (char)row[2] };
            }
        }

        private static bool IsLetter(char c)
        {
            return Forms.ContainsKey(c);
        }

        /// <summary>
        /// A letter joins to the one after it only when its initial form (index 2) is nonzero.
        /// Letters with only isolated and final forms break the chain after themselves.
        /// </summary>
        private static bool JoinsForward(char c)
        {
            char[] form;
            return Forms.TryGetValue(c, out form) && form[2] != 0;
        }

        /// <summary>
        /// Covers the Arabic block and both presentation-form blocks, so text that is already
        /// shaped also counts as Arabic.
        /// </summary>
        private static bool IsArabic(char c)
        {
            return (c >= 0x0600 && c <= 0x06FF)
                || (c >= 0xFB50 && c <= 0xFDFF)
                || (c >= 0xFE70 && c <= 0xFEFF);
        }

        private static string Join(string text)
        {
            StringBuilder output = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                // Characters without a table row, including harakat and Latin text, are copied
                // unchanged.
                if (!IsLetter(current))
                {
                    output.Append(current);
                    continue;
                }

                int back = i - 1;
                while (back >= 0 && Transparent(text[back])) back--;
                // cameFrom is true when the previous letter, skipping harakat, joins forward into
                // this one.
                bool cameFrom = back >= 0 && JoinsForward(text[back]);

                char[] pair;
                // Only the very next character is checked here, so a haraka between the two
                // letters keeps them apart. The ligature takes its final form when the previous
                // letter joins in, and i++ consumes the second letter.
                if (current == 0x0644 && i + 1 < text.Length && LamAlef.TryGetValue(text[i + 1], out pair))
                {
                    output.Append(cameFrom ? pair[1] : pair[0]);
                    i++;
                    continue;
                }

                int forward = i + 1;
                while (forward < text.Length && Transparent(text[forward])) forward++;
                // goesTo needs a following letter other than 0x0621, whose row has only an
                // isolated form, and a current letter that can join forward.
                bool goesTo = forward < text.Length && IsLetter(text[forward])
                    && text[forward] != 0x0621 && JoinsForward(current);

                char[] form = Forms[current];
                char shown;
                // Tries medial, final, initial and isolated in that order, each only if the letter
                // has it. In two adjacent 0x0628 letters, the first has only goesTo and takes its
                // initial form, and the second has only cameFrom and takes its final form.
                if (cameFrom && goesTo && form[3] != 0) shown = form[3];
                else if (cameFrom && form[1] != 0) shown = form[1];
                else if (goesTo && form[2] != 0) shown = form[2];
                else shown = form[0];
                output.Append(shown);
            }
            return output.ToString();
        }

        // the returned string is for display only, nothing else should be fed through this
        internal static string Shape(string text)
        {
            // Null and empty text come back unchanged, and text without any Arabic character skips
            // all work.
            if (string.IsNullOrEmpty(text)) return text;

            bool any = false;
            foreach (char c in text)
            {
                if (IsArabic(c)) { any = true; break; }
            }
            if (!any) return text;

            string joined = Join(text);

            List<string> runs = new List<string>();
            List<bool> rightToLeft = new List<bool>();
            StringBuilder current = new StringBuilder();
            bool currentArabic = false;

            foreach (char c in joined)
            {
                // Whitespace, punctuation and symbols never start a new run; they stay in
                // whichever run is open, while digits and letters split runs by script. The first
                // character sets a run's direction even when it is neutral.
                bool neutral = char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c);
                bool arabic = IsArabic(c);
                if (current.Length == 0) currentArabic = arabic;
                else if (!neutral && arabic != currentArabic)
                {
                    runs.Add(current.ToString());
                    rightToLeft.Add(currentArabic);
                    current.Length = 0;
                    currentArabic = arabic;
                }
                current.Append(c);
            }
            if (current.Length > 0)
            {
                runs.Add(current.ToString());
                rightToLeft.Add(currentArabic);
            }

            StringBuilder output = new StringBuilder(joined.Length);
            // Runs are emitted last to first. For example, "ab " followed by an Arabic run comes
            // out as the reversed Arabic run followed by "ab ", so Latin runs keep their inner
            // order but trade places with Arabic ones.
            for (int i = runs.Count - 1; i >= 0; i--)
            {
                if (rightToLeft[i])
                {
                    char[] chars = runs[i].ToCharArray();
                    Array.Reverse(chars);
                    output.Append(chars);
                }
                else
                {
                    output.Append(runs[i]);
                }
            }
            return output.ToString();
        }
    }
}
