/*
 * Groups an SKU's shipping detail lines by their LOT_ATTR02, LOT_ATTR03 and LOT_ATTR04 values,
 * overriding the base lot-group class's sorting and key calculation. CalcGroupLotKey fills the
 * caller's groupList dictionary in place. Sort orders groups with LOT_ATTR04 first, then by
 * attributes 04, 02 and 03.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate
{
    /// <summary>
    /// 指定属性发货（只按:LOT_ATTR02, LOT_ATTR03, LOT_ATTR04和客户层级(业仓) 组合分组进行分配）
    /// </summary>
    public class OrderDetailLot02_03_04AndCustomerGroupGroup : Service.Outbound.Order.OrderDetailLotGroup
    {
        protected override IEnumerable<GroupLotVOrderDetailList> Sort(IEnumerable<GroupLotVOrderDetailList> data)
        {
            // A null or empty LOT_ATTR04 maps to 1, so those groups sort after every group that
            // has a value.
            return data.OrderBy(n => string.IsNullOrEmpty(n.Lot.LOT_ATTR04) ? 1 : 0)
                    .ThenBy(o => o.Lot.LOT_ATTR04)
                    .ThenBy(o => o.Lot.LOT_ATTR02)
                    .ThenBy(o => o.Lot.LOT_ATTR03);
        }
        protected override List<string> CalcGroupLotKey(Dictionary<string, Tuple<LotAttributeDTO, List<v_shipping_detail_list>>> groupList, string skuId, List<v_shipping_detail_list> skuOrderDetails, List<string> forceEmptyMatchingFields)
        {
            var matchingFields = new List<string>(forceEmptyMatchingFields);
            foreach (var item in skuOrderDetails)
            {
                var e = new LotAttributeValue();
                // Blank and whitespace values become null, so "" and " " fall into the same group
                // as a missing value.
                e.Lot = new LotAttributeDTO() { LOT_ATTR02 = string.IsNullOrWhiteSpace(item.LOT_ATTR02) ? null : item.LOT_ATTR02, LOT_ATTR03 = string.IsNullOrWhiteSpace(item.LOT_ATTR03) ? null : item.LOT_ATTR03, LOT_ATTR04 = string.IsNullOrWhiteSpace(item.LOT_ATTR04) ? null : item.LOT_ATTR04 };
                e.ValueFields = new List<string>() { nameof(item.LOT_ATTR02), nameof(item.LOT_ATTR03), nameof(item.LOT_ATTR04) };

                foreach (var c in e.ValueFields)
                {
                    //Lot属性列为这条订单的必须属性.故也内包含
                    if (!matchingFields.Contains(c))
                    {
                        matchingFields.Add(c);
                    }
                }

                // Only these three fields form the key, so lines that differ only in other
                // attributes share one group.
                var groupKey = CommonMethod.GenerateUniqueKey(e.Lot, e.ValueFields.ToArray());
                if (!groupList.ContainsKey(groupKey))
                {
                    groupList.Add(groupKey, Tuple.Create(e.Lot, new List<v_shipping_detail_list>()));
                }
                groupList[groupKey].Item2.Add(item);

            }

            // This list is always empty; callers receive the groups through groupList instead.
            return new List<string>();
        }
    }
}
