/*
 * Searches receipts, with RECEIPT_ID and EXTERNAL_RECEIPT_ID as the order and external ID columns
 * for the base filter. Search returns up to PageSize rows, each mapped to a DTO holding both IDs
 * plus type and status values from GetSysCodeName under the ReceiptType and ReceiptStatus keys.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class ReceiptDataSourceRepository : DataSourceRepositoryBase
    {
        public ReceiptDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "RECEIPT_ID";

        protected override string ExternalIdField => "EXTERNAL_RECEIPT_ID";

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // Both lookups run per row after ToList has loaded at most 10 receipts.
            // RECEIPT_TYPE_SC is passed as is, and RECEIPT_STATUS_SC is turned into a string
            // first.
            return repo.GetQueryableByQuery<receipt>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.RECEIPT_ID,
                        ExternalId = x.EXTERNAL_RECEIPT_ID,
                        Type = GetSysCodeName("ReceiptType", x.RECEIPT_TYPE_SC),
                        Status = GetSysCodeName("ReceiptStatus", x.RECEIPT_STATUS_SC.ToString()),
                    };
                })
                .ToList();
        }
    }
}
