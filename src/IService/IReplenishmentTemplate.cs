using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Replenishment template service; Init selects the template by id.
    /// </summary>
    public interface IReplenishmentTemplate
    {
        void Init(string reptemplateId);

        /// <summary>
        /// 获取单条补货模板记录
        /// </summary>
        /// <param name="reptemplateId"></param>
        /// <returns></returns>
        replenishment_template Get(string reptemplateId);
        /// <summary>
        /// Builds the preview together with inventory from the given search.
        /// </summary>
        List<ReplenishmentPreViewWithInventoryDTO> GetPreViewWithInventory(SearchParameters seachParameters);

        #region 生成补货任务
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 生成补货任务
        /// </summary>
        /// <param name="preViewList"></param>
        /// <returns></returns>
        SyncResult PreviewGenerateReplenishment(List<ReplenishmentPreViewDTO> preViewList);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes preview rows with inventory and returns one SyncResult per outcome, unlike the
        /// single result of PreviewGenerateReplenishment.
        /// </summary>
        List<SyncResult> PreviewIncludeInvGenerateReplenishment(List<ReplenishmentPreViewWithInventoryDTO> preViewList);
#endif

        #endregion

        /// <summary>
        /// Queries template entities with dynamic search parameters.
        /// </summary>
        List<replenishment_template> Search(SearchParameters searchParameters);
    }
}
