/*
 * Runs the quick search over disassembly orders. It reuses the base class's ID, date and owner
 * conditions, loads at most PageSize rows and then maps each row to its ID, external ID and status
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository;

public class DisassemblyOrderDataSourceRepository : DataSourceRepositoryBase
{
    public DisassemblyOrderDataSourceRepository(IWmsWorkContext unity) : base(unity)
    {
    }

    protected override string OrderIdField => "DISASSEMBLY_ID";
    protected override string ExternalIdField => "EXTERNAL_DISASSEMBLY_ID";

    public override List<QuickSearchBusinessDataDTO> Search()
    {
        // The status is turned into a string so it can be looked up under the DisassemblyStatus
        // code type; an empty string gives a null Status.
        return repo.GetQueryableByQuery<Model.Models.disassembly_order>()
            .Where(SqlWhere)
            .Take(PageSize)
            .ToList()
            .Select(x => new QuickSearchBusinessDataDTO()
            {
                OrderId = x.DISASSEMBLY_ID,
                ExternalId = x.EXTERNAL_DISASSEMBLY_ID,
                Status = GetSysCodeName("DisassemblyStatus", x.DISASSEMBLY_STATUS.ToString()),
            }).ToList();
    }
}
