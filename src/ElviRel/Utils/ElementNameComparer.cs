using System;
using System.Collections.Generic;

namespace ElviRel.Utils
{
    /// <summary>
    /// Natural order of circuit and element names: runs of digits compare by their value, so "2"
    /// comes before "10" and "QD-2" before "QD-10"; other text compares without case.
    /// </summary>
    public class ElementNameComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string a = x.Substring(si, i - si).TrimStart('0');
                    string b = y.Substring(sj, j - sj).TrimStart('0');
                    int byValue = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (byValue != 0) return byValue;
                }
                else
                {
                    int byChar = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (byChar != 0) return byChar;
                    i++; j++;
                }
            }
            int byLength = (x.Length - i).CompareTo(y.Length - j);
            return byLength != 0 ? byLength : string.Compare(x, y, StringComparison.Ordinal);
        }
    }
}
