/*
 * Sets HOLD_DAYS on each hold row to the whole days from its HOLD_DATE's calendar day to today's
 * local date, changing the list in place and returning it.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 在线库存相关扩展
    /// </summary>
    public static class InvHoldExtensions
    {
        /// <summary>
        /// 计算停滞天数
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static List<InvHoldQueryDTO> CalculateHoldDays(this List<InvHoldQueryDTO> list) {
            var today = DateTime.Today;
            foreach (var item in list)
            {
                // Rows without a HOLD_DATE keep their HOLD_DAYS; a future date gives a negative
                // count.
                if (item.HOLD_DATE.HasValue) {
                    item.HOLD_DAYS = (today.Subtract(item.HOLD_DATE.GetValueOrDefault().Date)).Days;
                }
            }
            return list;
        }
    }
}
