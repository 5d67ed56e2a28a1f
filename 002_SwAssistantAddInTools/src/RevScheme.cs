/*
 * Works out revision labels. IsRevisionName accepts rev, rev., revision or revision. in any case,
 * after trimming. Next gives the label after a given one by counting up its trailing number or
 * trailing letters and keeping the text before them.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace SwAssistant.AddIn.Tools
{
    // Revision labels: the label after a number, letter or letters+number label.
    public static class RevScheme
    {
        public static bool IsRevisionName(string name)
        {
            return Regex.IsMatch((name ?? "").Trim(), @"^rev(ision)?\.?$", RegexOptions.IgnoreCase);
        }

        public static string Next(string current, string skipLetters = "")
        {
            var text = (current ?? "").Trim();
            // Null or empty input has no next label, and a label of only dashes, such as ---,
            // starts the scheme at A.
            if (text.Length == 0) return null;
            if (text.All(c => c == '-')) return "A";

            // a trailing number counts up, keeping its width
            var start = text.Length;
            while (start > 0 && text[start - 1] >= '0' && text[start - 1] <= '9') start--;
            if (start < text.Length)
            {
                var digits = text.Substring(start);
                long number;
                if (!long.TryParse(digits, out number)) return null;
                // Padding keeps the width but never truncates: F09 gives F10, 9 gives 10 and 1.9
                // gives 1.10. Digits too long for a long give null.
                return text.Substring(0, start) + (number + 1).ToString().PadLeft(digits.Length, '0');
            }

            // trailing letters count up like Z -> AA, leaving out the skipped letters
            while (start > 0 && ((text[start - 1] >= 'A' && text[start - 1] <= 'Z') || (text[start - 1] >= 'a' && text[start - 1] <= 'z'))) start--;
            // A label ending in neither digits nor letters, such as "1.", gives null. A lower-case
            // last letter makes the result lower case.
            if (start == text.Length) return null;
            var lower = char.IsLower(text[text.Length - 1]);
            var letters = text.Substring(start).ToUpperInvariant().ToList();
            var skip = (skipLetters ?? "").ToUpperInvariant();
            // Counts up like base 26 with carry, so AZ gives BA and ZZ gives AAA. It repeats while
            // any letter of the label is in skipLetters, and after 100 tries returns the last
            // value anyway.
            for (var tries = 0; tries < 100; tries++)
            {
                var k = letters.Count - 1;
                while (k >= 0 && letters[k] == 'Z') { letters[k] = 'A'; k--; }
                if (k < 0) letters.Insert(0, 'A');
                else letters[k]++;
                if (!letters.Any(c => skip.IndexOf(c) >= 0)) break;
            }
            var next = new string(letters.ToArray());
            return text.Substring(0, start) + (lower ? next.ToLowerInvariant() : next);
        }
    }
}
