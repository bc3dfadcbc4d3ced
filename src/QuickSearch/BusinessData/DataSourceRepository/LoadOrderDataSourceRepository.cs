/*
 * Quick-search source for load orders, keyed on LOAD_ID with EXTERNAL_ORDER_ID as the external ID
 * column. It overrides IsAuthorizeOwner to false, unlike the move, transfer, receipt,
 * shipping-order and VAS sources, which keep the base class's value. Its DTOs carry no Type, only
 * a status from GetSysCodeName under LoadStatus.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class LoadOrderDataSourceRepository : DataSourceRepositoryBase
    {
        public LoadOrderDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "LOAD_ID";

        protected override string ExternalIdField => "EXTERNAL_ORDER_ID";

        protected override bool IsAuthorizeOwner => false;

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // LOAD_STATUS is passed to GetSysCodeName without ToString. The call runs in memory on
            // the materialized page of at most 10 rows.
            return repo.GetQueryableByQuery<load_order>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.LOAD_ID,
                        ExternalId = x.EXTERNAL_ORDER_ID,
                        Status = GetSysCodeName("LoadStatus", x.LOAD_STATUS),
                    };
                })
                .ToList();
        }
    }
}
