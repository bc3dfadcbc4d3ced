/*
 * Looks up carriers whose CARRIER_ID or CARRIER_NAME contains the text given to Init, and returns
 * at most PageSize (10) code and name pairs. The two column names go to the base class, which
 * builds the filter read through SqlWhere.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class CarrierDataSourceRepository : DataSourceRepositoryBase
    {
        public CarrierDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CodeField => "CARRIER_ID";

        protected override string NameField => "CARRIER_NAME";


        public override List<QuickSearchBasicDataDTO> Search()
        {
            // Take runs before ToList, so the store returns at most 10 rows; for example, 25
            // matching carriers still give 10 DTOs. The Select after ToList maps each entity in
            // memory.
            return repo.GetQueryableByQuery<carrier>().Where(SqlWhere).Take(PageSize).ToList()
                    .Select(x =>
                    {
                        return new QuickSearchBasicDataDTO
                        {
                            Code = x.CARRIER_ID,
                            Name = x.CARRIER_NAME,
                        };
                    })
                    .ToList();
        }
    }

}
