using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Data.Common;
using System.Transactions;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 期间设置值服务接口
    /// </summary>
    public interface IPeriodSettingService
    {
        /// <summary>
        /// 获取期间设置查询DTO
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>期间设置查询DTO</returns>
        List<period_setting> Search(SearchParameters searchParameters);

        /// <summary>
        /// 新建期间设置
        /// </summary>
        /// <param name="editDto">期间设置编辑DTO</param>
        void Create(PeriodSettingEditDTO editDto);

        /// <summary>
        /// 删除期间设置
        /// </summary>
        /// <param name="periodSettingId">期间设置ID</param>
        void Delete(string periodSettingId);

        /// <summary>
        /// 获取期间设置
        /// </summary>
        /// <param name="periodSettingId">期间设置ID</param>
        /// <returns>期间设置实体</returns>
        period_setting Get(string periodSettingId);
    }
}
