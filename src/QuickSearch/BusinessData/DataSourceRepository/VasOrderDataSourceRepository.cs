/*
 * Searches VAS orders, with VAS_ORDER_ID and EXTERNAL_VAS_ID as the order and external ID columns
 * for the base filter. Search returns at most PageSize rows; each DTO carries both IDs and a
 * status from GetSysCodeName under VasStatus, and no Type is set.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class VasOrderDataSourceRepository : DataSourceRepositoryBase
    {
        public VasOrderDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "VAS_ORDER_ID";

        protected override string ExternalIdField => "EXTERNAL_VAS_ID";

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // Only one lookup runs per row, in memory after ToList; VAS_STATUS_SC is converted
            // with ToString before it is passed.
            return repo.GetQueryableByQuery<vas_order>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.VAS_ORDER_ID,
                        ExternalId = x.EXTERNAL_VAS_ID,
                        Status = GetSysCodeName("VasStatus", x.VAS_STATUS_SC.ToString()),
                    };
                })
                .ToList();
        }
    }
}
