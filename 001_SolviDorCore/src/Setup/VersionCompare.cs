using System;
using System.Text.RegularExpressions;

namespace SolviDor.Core.Setup
{
    /// <summary>
    /// Parses and orders versions of three numbers.
    ///
    /// Installing an older version is refused unless the caller asked for it, and this is where that
    /// order comes from.
    /// </summary>
    public static class VersionCompare
    {
        /// <summary>
        /// Each field has at most nine digits, so int.Parse cannot overflow; "1.2" and "1.2.3-beta"
        /// are rejected.
        /// </summary>
        private static readonly Regex Shape = new Regex(@"^(\d{1,9})\.(\d{1,9})\.(\d{1,9})$", RegexOptions.CultureInvariant);

        public static bool TryParse(string text, out int[] fields)
        {
            fields = null;
            if (text == null) return false;
            Match match = Shape.Match(text);
            if (!match.Success) return false;
            fields = new[] { int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value) };
            return true;
        }

        public static bool IsValid(string text)
        {
            int[] parsed;
            return TryParse(text, out parsed);
        }

        /// <summary>1 when a is newer than b, 0 when equal, -1 when older.</summary>
        public static int Compare(string a, string b)
        {
            int[] left, right;
            if (!TryParse(a, out left) || !TryParse(b, out right))
                throw new FormatException("a version must be three numbers: 1.2.3");

            for (int i = 0; i < 3; i++)
            {
                // Fields are compared left to right, so 1.10.0 is newer than 1.9.9.
                if (left[i] != right[i]) return left[i] >= right[i] ? 1 : -1;
            }
            return 0;
        }
    }
}
