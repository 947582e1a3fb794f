/*
 * Parses key|text lines into a dictionary, which stays empty when no block exists.
 */
using System.Collections.Generic;

namespace LateJoin
{
    internal static partial class Tr
    {
        internal static Dictionary<string, string> Load(string code)
        {
            var result = new Dictionary<string, string>();
            var raw = Block(code);
            if (raw == null) return result;
            foreach (var line in raw.Split('\n'))
            {
                var entry = line.TrimEnd('\r');
                int bar = entry.IndexOf('|');
                // Splits at the first bar, so "a|b|c" maps a to "b|c". Lines without a key are
                // skipped, and later duplicate keys win.
                if (bar > 0) result[entry.Substring(0, bar)] = entry.Substring(bar + 1);
            }
            return result;
        }
    }
}
