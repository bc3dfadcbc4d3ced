/*
 * Parses text of the form "start-end" into a DecimalInterval and tests whether one interval
 * contains another. ConvertToDecimalInterval returns null rather than throwing when the text is
 * empty, has no dash, or does not split into exactly two decimal parts.
 */
using Quantum.FrameWorkCore.Utils;
using SCM.WMS7.DTO.Other.Interval;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Extensions
{
    public static class IntervalExtensions
    {
        public static bool IsInclude(this DecimalInterval interval, DecimalInterval rangeInterval)
        {
            // Containment is inclusive at both ends: [0-10] includes [0-10] and [2-5] but not
            // [5-12].
            return interval.Start <= rangeInterval.Start && interval.End >= rangeInterval.End;
        }

        /// <summary>
        /// 将[0-99999999999999999999]转化为DecimalInterval对象
        /// 其中[0.0000000000000000-9999999999.9999999999]格式范围
        /// </summary>
        /// <param name="interval"></param>
        public static DecimalInterval ConvertToDecimalInterval(this string interval)
        {
            if (string.IsNullOrEmpty(interval) || !interval.Contains("-"))
            {
                return null;
            }

            var list = GetInterbalNumerics(interval);
            // The split is on every '-', so "-5-10" becomes three parts ("", "5", "10") and yields
            // null.
            if (list.Count != 2 || !list[0].IsDecimal() || !list[1].IsDecimal())
            {
                return null;
            }

            // Start and End are taken in written order, so "9-3" gives Start 9 and End 3.
            return new DecimalInterval() { Start = list[0].ToDecimal(), End = list[1].ToDecimal() };
        }

        private static List<string> GetInterbalNumerics(string interval)
        {
            return interval.Split('-').ToList();
        }
    }
}
