/*
 * Runs the quick search over assembly orders. It applies the base class's conditions (ID text,
 * creation date, owner rights), loads at most PageSize rows and maps each row to its ID, external
 * ID and status display name.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

public class AssemblyOrderDataSourceRepository : DataSourceRepositoryBase
{
    public AssemblyOrderDataSourceRepository(IWmsWorkContext unity) : base(unity)
    {
    }

    protected override string OrderIdField => "ASSEMBLY_ID";
    protected override string ExternalIdField => "EXTERNAL_ASSEMBLY_ID";

    public override List<QuickSearchBusinessDataDTO> Search()
    {
        // The DTO mapping runs after ToList, so GetSysCodeName executes in memory and is never
        // part of the database query.
        return repo.GetQueryableByQuery<Model.Models.assembly_order>()
            .Where(SqlWhere)
            .Take(PageSize)
            .ToList()
            .Select(x => new QuickSearchBusinessDataDTO()
            {
                OrderId = x.ASSEMBLY_ID,
                ExternalId = x.EXTERNAL_ASSEMBLY_ID,
                Status = GetSysCodeName("AssemblyStatus", x.ASSEMBLY_STATUS.ToString()),
            }).ToList();
    }
}
