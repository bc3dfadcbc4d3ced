/*
 * Searches system settings by SYS_SETTING_ID and SYS_SETTING_DESCR_CH, returning up to PageSize
 * code and description pairs. The description column serves as the name both in the filter and in
 * the DTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class SysSettingDataSourceRepository : DataSourceRepositoryBase
    {
        public SysSettingDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CodeField => "SYS_SETTING_ID";

        protected override string NameField => "SYS_SETTING_DESCR_CH";

        public override List<QuickSearchBasicDataDTO> Search()
        {
            // The DTO's Name comes from SYS_SETTING_DESCR_CH, the same column that NameField hands
            // to the filter, so the text matched is the text shown.
            return repo.GetQueryableByQuery<sys_setting>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBasicDataDTO
                    {
                        Code = x.SYS_SETTING_ID,
                        Name = x.SYS_SETTING_DESCR_CH,
                    };
                })
                .ToList();
        }
    }
}
