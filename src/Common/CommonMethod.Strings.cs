/*
 * Computes a string's length with every character above code 255 counted twice, and tests whether
 * a string is exactly "N/A".
 */
using System;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        public static int CalcStringTotalLength(string originalString)
        {
            int totalLength = originalString.Length;
            foreach (var c in originalString.ToCharArray())
            {
                // For example, "ab中" gives 3 + 1 = 4.
                if (Convert.ToInt32(c) > 255)
                {
                    totalLength = totalLength + 1;
                }
            }
            return totalLength;
        }

       public static bool IsNullStr(string str)
        {
            // A null input returns false, since the comparison is ordinal and case-sensitive.
            return "N/A".Equals(str);
        }
    }
}
