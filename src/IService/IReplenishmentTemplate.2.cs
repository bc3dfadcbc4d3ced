/*
 * Declares replenishment template operations: init or fetch by id, search, a preview joined with
 * inventory, and generating replenishments from preview lists.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IReplenishmentTemplate
    {
        void Init(string reptemplateId);

        replenishment_template Get(string reptemplateId);
        List<ReplenishmentPreViewWithInventoryDTO> GetPreViewWithInventory(SearchParameters seachParameters);
        /// <summary>
        /// Generating from plain previews returns a single SyncResult, while the inventory-included
        /// variant returns a list of them.
        /// </summary>
        SCM.WMS7.DTO.Other.SyncResult PreviewGenerateReplenishment(List<ReplenishmentPreViewDTO> preViewList);
        List<DTO.Other.SyncResult> PreviewIncludeInvGenerateReplenishment(List<ReplenishmentPreViewWithInventoryDTO> preViewList);
        List<replenishment_template> Search(SearchParameters searchParameters);
    }
}
