/*
 * Quick search over waves, keyed on WAVE_ID with no external ID column. Search returns up to
 * PageSize waves, each with its ID plus type and status from GetSysCodeName under the WaveType and
 * WaveStatus keys. IsAuthorizeOwner is left as the base class defines it.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class WaveDataSourceRepository : DataSourceRepositoryBase
    {
        public WaveDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "WAVE_ID";

        /// <summary>
        /// Returns null because waves name no external ID column, and the DTO's ExternalId is left
        /// unset.
        /// </summary>
        protected override string ExternalIdField => null!;

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // Unlike most sources here, the status code WAVE_STATUS_SC is passed without ToString,
            // the same way as WAVE_TYPE; both lookups run in memory on at most 10 rows.
            return repo.GetQueryableByQuery<wave>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.WAVE_ID,
                        Type = GetSysCodeName("WaveType", x.WAVE_TYPE),
                        Status = GetSysCodeName("WaveStatus", x.WAVE_STATUS_SC),
                    };
                }).ToList();
        }
    }
}
