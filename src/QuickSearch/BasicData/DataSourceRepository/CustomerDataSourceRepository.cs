/*
 * Quick search over customers: CUSTOMER_ID and CUSTOMER_NAME are handed to the base class as the
 * code and name columns, and Search returns up to PageSize rows matching the text given to Init.
 * Each row becomes a DTO that carries just its code and name.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.DTO.Enum.QuickSearch;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class CustomerDataSourceRepository : DataSourceRepositoryBase
    {
        public CustomerDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CodeField => "CUSTOMER_ID";

        protected override string NameField => "CUSTOMER_NAME";

        public override List<QuickSearchBasicDataDTO> Search()
        {
            // The page is cut to 10 rows and materialized by ToList before the projection, so the
            // DTO mapping runs in memory over that page only.
            return repo.GetQueryableByQuery<customer>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBasicDataDTO
                    {
                        Code = x.CUSTOMER_ID,
                        Name = x.CUSTOMER_NAME,
                    };
                })
                .ToList();
        }
    }
}
