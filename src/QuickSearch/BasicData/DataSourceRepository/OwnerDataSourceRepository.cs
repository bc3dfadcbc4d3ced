/*
 * Finds owners whose OWNER_ID or OWNER_NAME contains the search text, using the base class's
 * filter and its 10-row cap. Search then maps each returned owner entity to a code and name DTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class OwnerDataSourceRepository : DataSourceRepositoryBase
    {
        public OwnerDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CodeField => "OWNER_ID";

        protected override string NameField => "OWNER_NAME";


        public override List<QuickSearchBasicDataDTO> Search()
        {
            // Filtering and Take(PageSize) run in the query before ToList; only the entity-to-DTO
            // mapping runs in memory afterwards.
            return repo.GetQueryableByQuery<owner>().Where(SqlWhere).Take(PageSize).ToList()
                    .Select(x =>
                    {
                        return new QuickSearchBasicDataDTO
                        {
                            Code = x.OWNER_ID,
                            Name = x.OWNER_NAME,
                        };
                    })
                    .ToList();
        }
    }
}
