/*
 * Converts shipping pick-detail quantities through the line's replacement ratio and derives
 * related rows from picks. Every quantity helper multiplies by GetReplaceRatioQty, which treats a
 * null or zero ratio as 1. BuildOrderDetailQueryModel emits OrGroup-tagged conditions shaped for
 * GetSqlWhereWithGroup, and ToInv builds an inventory row from a pick's location keys.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public static class ShippingPickDetailExtensions
    {
        /// <summary>
        /// 判断缺货状态的pick是否属于实际替代
        /// </summary>
        /// <param name="pick"></param>
        /// <returns></returns>
        public static bool IsSkuReplace(this shipping_pick_detail pick)
        {
            // A null pick is not a replacement.
            if (pick == null)
            {
                return false;
            }

            // The ratio is normalized first, so a null or 0 ratio counts as 1 and is not a
            // replacement; 12 or 0.5 is.
            return pick.GetReplaceRatioQty() != 1;
        }

        /// <summary>
        /// 商品转换比例计算
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        public static decimal GetDetailQty(this shipping_pick_detail pick, decimal qty)
        {
            // With qty 3 and a ratio of 12, the result is 36.
            return qty * pick.GetReplaceRatioQty();
        }

        /// <summary>
        /// 转分配数量
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        public static decimal GetDetailAllocateQty(this shipping_pick_detail pick, decimal? allocatedQty = null)
        {
            // A passed allocatedQty overrides the stored ALLOCATED_QTY; a null stored value counts
            // as 0.
            return (allocatedQty ?? pick.ALLOCATED_QTY.GetValueOrDefault()) * pick.GetReplaceRatioQty();
        }

        /// <summary>
        /// 转拣货数量
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="pickedQty"></param>
        /// <returns></returns>
        public static decimal GetDetailPickedQty(this shipping_pick_detail pick, decimal? pickedQty = null)
        {
            // Same rule as the allocated quantity: the argument wins over PICKED_QTY, and the
            // result is multiplied by the ratio.
            return (pickedQty ?? pick.PICKED_QTY.GetValueOrDefault()) * pick.GetReplaceRatioQty();
        }

        /// <summary>
        /// 转发货数量
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="shippedQty"></param>
        /// <returns></returns>
        public static decimal GetDetailShippedQty(this shipping_pick_detail pick, decimal? shippedQty = null)
        {
            return (shippedQty ?? pick.SHIPPED_QTY.GetValueOrDefault()) * pick.GetReplaceRatioQty();
        }
        
        /// <summary>
        /// 转复核数量
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="reviewedQty"></param>
        /// <returns></returns>
        public static decimal GetDetailReviewedQty(this shipping_pick_detail pick, decimal? reviewedQty = null)
        {
            return (reviewedQty ?? pick.REVIEWED_QTY.GetValueOrDefault()) * pick.GetReplaceRatioQty();
        }

        /// <summary>
        /// 获取替换比例
        /// </summary>
        /// <param name="pick"></param>
        /// <returns></returns>
        public static decimal GetReplaceRatioQty(this shipping_pick_detail pick)
        {
            return GetReplaceRatioQty(pick.REPLACE_RATIO_QTY);
        }

        /// <summary>
        /// Null and 0 both become 1, so the multiplications never zero out a quantity; any other
        /// value, including a negative one, is used as is.
        /// </summary>
        private static decimal GetReplaceRatioQty(decimal? replaceRatioQty)
        {
            replaceRatioQty = replaceRatioQty ?? 1;

            return replaceRatioQty == 0 ? 1 : replaceRatioQty.Value;
        }

        public static bool IsUncompleteExceedAllocated(this shipping_pick_detail pick)
        {
            if (pick == null)
            {
                return false;
            }
            // True only when a replenishment id is present and the status text equals the name of
            // ReplenishmentStatus.New.
            return !string.IsNullOrEmpty(pick.REPLENISHMENT_ID) && pick.REPLENISHMENT_STATUS == ReplenishmentStatus.New.ToString();
        }

        public static QueryModel BuildOrderDetailQueryModel(this List<shipping_pick_detail> picks)
        {
            // Both conditions for an order share the OrGroup "SHIPPING_ORDER_ID,<order id>".
            // GetSqlWhereWithGroup therefore renders one (order AND lines IN …) clause per order
            // and ORs the orders together.
            var items = picks.GroupBy(g => g.SHIPPING_ORDER_ID).SelectMany(s => new[]
            {
                new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Equal, Value = s.Key,OrGroup= "SHIPPING_ORDER_ID,"+ s.Key },
                new ConditionItem { Field = "LINE_ID", Method = QueryMethod.CollectionContains, Value = s.Select(a => a.ORDER_LINE_ID).ToArray(), OrGroup = "SHIPPING_ORDER_ID,"+ s.Key }
            }).ToList();

            return new QueryModel { Items = items };
        }
    
        /// <summary>
        /// INV_QTY and AVAILABLE_QTY both take availableQty; only the listed location and lot keys
        /// are copied from the pick.
        /// </summary>
        public static vinventory ToInv(this shipping_pick_detail pick, decimal availableQty)
        {
            return new vinventory
            {
                OWNER_ID = pick.OWNER_ID,
                SKU_OWNER_ID = pick.SKU_OWNER_ID,
                SKU_ID = pick.SKU_ID,
                SKU_NAME = pick.SKU_NAME,
                INV_QTY = availableQty,
                AVAILABLE_QTY = availableQty,
                LOT = pick.LOT,
                LOC = pick.LOC,
                LPN_ID = pick.LPN_ID,
                CASE_ID = pick.CASE_ID,
                KEY_LOT = pick.KEY_LOT
            };
        }
    }
}
