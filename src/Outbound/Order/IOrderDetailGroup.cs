/*
 * Groups v_shipping_detail_list rows into GroupLotVOrderDetailList items, taking a second string
 * list, forceEmptyMatchingFields, as grouping input.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Order
{
    /// <summary>
    /// 订单详细数据按 订单详细相关字段分组.子订单Id 维度分组
    /// </summary>
    public interface IOrderDetailGroup
    {
        List<GroupLotVOrderDetailList> Group(List<v_shipping_detail_list> vdetails,List<string> forceEmptyMatchingFields);
    }
}
