/*
 * Looks up pick-detail rows for the given target LPN IDs that are in one of four order statuses,
 * and returns each distinct shipping-order and target-LPN pairing as an untyped object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IxrolixService
    {
        /// <summary>
        /// 按包件出库单获取拣货路由划分出的包件与单
        /// </summary>
        /// <param name="toLpnIds">包件集合</param>
        /// <returns></returns>
        public List<object> SearchPickDetailGroupToLpn(List<string> toLpnIds)
        {
            // Rows with any status outside these four are left out of the result.
            var vaildStatus = new int[] { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped };
            // Grouping on both keys lists each order-LPN pair once, so three rows for order A in
            // LPN X give a single entry. An empty ID list gives an empty result.
            return _repo.GetQueryableByQuery<Model.Models.shipping_pick_detail>(n => toLpnIds.Contains(n.TO_LPN_ID) && vaildStatus.Contains(n.ORDER_STATUS_SC), false)
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.TO_LPN_ID })
                .Select(n => new { n.Key.SHIPPING_ORDER_ID, n.Key.TO_LPN_ID }).ToList().Cast<object>().ToList();
        }
    }
}
