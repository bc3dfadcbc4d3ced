/*
 * Runs the quick search over inventory counts, limited to PageSize rows.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

public class InvCountDataSourceRepository : DataSourceRepositoryBase
{
    public InvCountDataSourceRepository(IWmsWorkContext unity) : base(unity)
    {
    }

    protected override string OrderIdField => "INVCOUNT_ID";
    /// <summary>
    /// A null value here makes the base class add only the INVCOUNT_ID condition. ExternalId is
    /// left unset in the results because counts have no external ID to match.
    /// </summary>
    protected override string ExternalIdField => null;

    public override List<QuickSearchBusinessDataDTO> Search()
    {
        // Type and status names come from the InvCountType and InvCountStatus code types, and each
        // code type is fetched once per instance.
        return repo.GetQueryableByQuery<Model.Models.inv_count>()
            .Where(SqlWhere)
            .Take(PageSize)
            .ToList()
            .Select(x => new QuickSearchBusinessDataDTO()
            {
                OrderId = x.INVCOUNT_ID,
                Type = GetSysCodeName("InvCountType", x.INVCOUNT_TYPE_SC),
                Status = GetSysCodeName("InvCountStatus", x.INVCOUNT_STATUS_SC.ToString()),
            }).ToList();
    }
}
