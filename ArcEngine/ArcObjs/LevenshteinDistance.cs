/*
 * Computes the Levenshtein edit distance with two rolling rows, and Compute3 turns it into a
 * similarity percentage.
 */
using System;

namespace ArcEngine.ArcObjs
{
    public class LevenshteinDistance
    {

        public static int Compute3(string s, string t)
        {
            int dist = Compute(s, t);
            int largest = (s.Length > t.Length ? s.Length : t.Length);
            // Integer percentage: "kitten" vs "sitting" has distance 3 and longest length 7, so
            // 300/7 = 42 and the result is 58.
            return (100 - (dist * 100 / largest));
        }
        internal static int Compute(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            if (n == 0) return m;
            if (m == 0) return n;

            // memory reduced to 2 arrays
            if (m > n)
            {
                string tmp = s;
                s = t;
                t = tmp;
                n = s.Length;
                m = t.Length;
            }

            int[] p = new int[m + 1];
            int[] d = new int[m + 1];

            for (int i = 0; i <= m; i++)
                p[i] = i;

            for (int i = 1; i <= n; i++)
            {
                d[0] = i;
                char cs = s[i - 1];
                for (int j = 1; j <= m; j++)
                {
                    int cost = cs == t[j - 1] ? 0 : 1;
                    // Minimum of deletion, insertion and substitution (cost 0 when the characters
                    // match).
                    d[j] = Math.Min(Math.Min(p[j] + 1, d[j - 1] + 1), p[j - 1] + cost);
                }

                // Rows are swapped, so after the last pass p holds the final row and p[m] is the
                // distance.
                int[] _d = p;
                p = d;
                d = _d;
            }

            return p[m];
        }
    }
}
