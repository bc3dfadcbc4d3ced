/*
 * Derives pickable and ratio-converted quantities for stock-up lines, using the same
 * null-or-zero-means-1 ratio rule as the pick-detail helpers.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 类功能描述：shipping_stockup_detail数据表模型访问相关扩展类（提供需求相关的自定义分装数据操作功能）。
    /// </summary>
    public static class ShippingStockupDetailExtensions
    {
        /// <summary>
        /// 获取可以拣货的数量。
        /// </summary>
        /// <param name="stockup">备货数据行。</param>
        /// <returns></returns>
        public static decimal GetCanPickQty(this shipping_stockup_detail stockup)
        {
            // Nulls count as 0 and the result never goes below 0: with 10 stocked up and 4 picked
            // it returns 6, and with 12 picked it returns 0.
            return stockup.STOCKUP_QTY.GetValueOrDefault() > stockup.PICKED_QTY.GetValueOrDefault() ? stockup.STOCKUP_QTY.GetValueOrDefault() - stockup.PICKED_QTY.GetValueOrDefault() : 0;
        }

        #region 新增ShippingStockupDetailExtensions.cs扩展方法。
        /// <summary>
        /// 商品转换比例计算。
        /// </summary>
        /// <param name="pick">备货数据行。</param>
        /// <param name="stockupedQty">备货数量。</param>
        /// <returns></returns>
        public static decimal GetDetailStockupQty(this shipping_stockup_detail pick, decimal? stockupedQty = null)
        {
            // A passed stockupedQty overrides STOCKUP_QTY; the result is multiplied by the
            // normalized ratio, so 5 with a ratio of 6 gives 30.
            return (stockupedQty ?? pick.STOCKUP_QTY.GetValueOrDefault()) * pick.GetReplaceRatioQty();
        }

        /// <summary>
        /// 获取替换比例。
        /// </summary>
        /// <param name="pick">备货数据行。</param>
        /// <returns></returns>
        public static decimal GetReplaceRatioQty(this shipping_stockup_detail pick)
        {
            return GetReplaceRatioQty(pick.REPLACE_RATIO_QTY);
        }

        /// <summary>
        /// 获取替换比例。
        /// </summary>
        /// <param name="replaceRatioQty">替换比例数量。</param>
        /// <returns></returns>
        private static decimal GetReplaceRatioQty(decimal? replaceRatioQty)
        {
            // A null ratio becomes 1 and a zero ratio becomes 1, so a converted quantity is never
            // zeroed by the ratio.
            var r = replaceRatioQty ?? 1;

            return r == 0 ? 1 : r;
        }
        #endregion
    }
}
