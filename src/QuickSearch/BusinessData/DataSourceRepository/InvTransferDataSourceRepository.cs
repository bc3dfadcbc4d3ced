/*
 * Quick search over inventory transfers. TRANSFER_ID and EXTERNAL_TRANSFER_ID are the order and
 * external ID columns given to the base class. Search loads a page of matching inv_transfer rows
 * and fills each DTO with both IDs plus type and status values from GetSysCodeName under the
 * TransferType and TransferStatus keys.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class InvTransferDataSourceRepository : DataSourceRepositoryBase
    {
        public InvTransferDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "TRANSFER_ID";

        protected override string ExternalIdField => "EXTERNAL_TRANSFER_ID";

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // The page is capped by Take(PageSize) and materialized before mapping, so the two
            // GetSysCodeName calls run per row in memory. The status code goes through ToString,
            // while the type code is passed directly.
            return repo.GetQueryableByQuery<inv_transfer>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.TRANSFER_ID,
                        ExternalId = x.EXTERNAL_TRANSFER_ID,
                        Type = GetSysCodeName("TransferType", x.TRANSFER_TYPE_SC),
                        Status = GetSysCodeName("TransferStatus", x.TRANSFER_STATUS_SC.ToString()),
                    };
                })
                .ToList();
        }
    }
}
