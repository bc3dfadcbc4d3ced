/*
 * Quick search over SKUs, matching the text against SKU_ID and SKU_NAME through the base class and
 * returning at most PageSize rows. Unlike the carrier, customer, owner and system-setting sources,
 * it also copies each row's OWNER_ID into the DTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class SkuDataSourceRepository : DataSourceRepositoryBase
    {
        public SkuDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CodeField => "SKU_ID";

        protected override string NameField => "SKU_NAME";


        public override List<QuickSearchBasicDataDTO> Search()
        {
            // ToList materializes at most 10 filtered rows; the Select that follows fills Code,
            // Name and OwnerId for each of them in memory.
            return repo.GetQueryableByQuery<sku>().Where(SqlWhere).Take(PageSize).ToList()
                    .Select(x =>
                    {
                        return new QuickSearchBasicDataDTO
                        {
                            Code = x.SKU_ID,
                            Name = x.SKU_NAME,
                            OwnerId = x.OWNER_ID,
                        };
                    })
                    .ToList();
        }
    }
}
