/*
 * Declares grouping of shipping detail view rows into GroupLotVOrderDetailList items, with a list
 * of field names passed as forceEmptyMatchingFields.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Order
{
    /// <summary>
    /// 单号明细分组
    /// </summary>
    public interface IOrderDetailGroup
    {
        List<GroupLotVOrderDetailList> Group(List<v_shipping_detail_list> vdetails, List<string> forceEmptyMatchingFields);
    }
}
