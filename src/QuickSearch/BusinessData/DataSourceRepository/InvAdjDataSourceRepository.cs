/*
 * Runs the quick search over inventory adjustments. It matches the search text against ADJ_ID or
 * EXTERNAL_MOVE_ID, loads at most PageSize rows and maps each row with both a type name and a
 * status name.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

public class InvAdjDataSourceRepository : DataSourceRepositoryBase
{
    public InvAdjDataSourceRepository(IWmsWorkContext unity) : base(unity)
    {
    }

    protected override string OrderIdField => "ADJ_ID";
    protected override string ExternalIdField => "EXTERNAL_MOVE_ID";

    public override List<QuickSearchBusinessDataDTO> Search()
    {
        // ADJ_TYPE is passed as it is to the AdjType lookup, so a null or empty type gives a null
        // Type. The status is converted with ToString first.
        return repo.GetQueryableByQuery<Model.Models.inv_adj>()
            .Where(SqlWhere)
            .Take(PageSize)
            .ToList()
            .Select(x => new QuickSearchBusinessDataDTO()
            {
                OrderId = x.ADJ_ID,
                ExternalId = x.EXTERNAL_MOVE_ID,
                Type = GetSysCodeName("AdjType", x.ADJ_TYPE),
                Status = GetSysCodeName("AdjStatus", x.ADJ_STATUS_SC.ToString()),
            }).ToList();
    }
}
