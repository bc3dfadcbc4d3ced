/*
 * Quick-search source for shipping orders. SHIPPING_ORDER_ID and EXTERNAL_ORDER_ID go to the base
 * class as the order and external ID columns. Search returns up to PageSize matching
 * shipping_order rows, each carrying both IDs and type and status values from GetSysCodeName under
 * the ShippingOrderType and OrderStatus keys.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class ShippingOrderDataSourceRepository : DataSourceRepositoryBase
    {
        public ShippingOrderDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "SHIPPING_ORDER_ID";

        protected override string ExternalIdField => "EXTERNAL_ORDER_ID";

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // The page is materialized before the projection, so GetSysCodeName runs in memory
            // twice per row. ORDER_TYPE_SC is passed as is, and ORDER_STATUS_SC is converted with
            // ToString.
            return repo.GetQueryableByQuery<shipping_order>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.SHIPPING_ORDER_ID,
                        ExternalId = x.EXTERNAL_ORDER_ID,
                        Type = GetSysCodeName("ShippingOrderType", x.ORDER_TYPE_SC),
                        Status = GetSysCodeName("OrderStatus", x.ORDER_STATUS_SC.ToString()),
                    };
                })
                .ToList();
        }
    }
}
