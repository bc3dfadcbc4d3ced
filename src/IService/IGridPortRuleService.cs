/*
 * Declares the grid port rule service at three levels. Rules are keyed by a string id. Detail
 * lines are keyed by the rule id plus a decimal line id. Setting details are keyed by a guid. Each
 * level pairs a search that maps SearchParameters to a query DTO list, a get that returns an edit
 * DTO, an insert and an update, and a batch delete that returns one SyncResult list.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// GridPortRuleService
    /// </summary>
    public interface IGridPortRuleService
    {
        List<GridPortRuleQueryDTO> SearchGridPortRule(SearchParameters search);

        GridPortRuleEditDTO GetGridPortRule(String id);

        void InsertGridPortRule(GridPortRuleEditDTO editDto);

        List<SyncResult> DeleteGridPortRule(List<string> ids);

        void UpdateGridPortRule(GridPortRuleEditDTO editDto);

        List<GridPortRuleDetailQueryDTO> SearchGridPortRuleDetail(SearchParameters search);

        /// <summary>
        /// lineId is a nullable decimal here, while the other detail methods take non-null decimal
        /// line ids under the same rule id.
        /// </summary>
        GridPortRuleDetailEditDTO GetGridPortRuleDetail(string id,decimal? lineId);

        void CreateDetail(GridPortRuleDetailEditDTO editDto);

        void EditDetail(GridPortRuleDetailEditDTO editDto);

        /// <summary>
        /// Deletes several lines of one rule in one call, by one rule id and many line ids.
        /// </summary>
        List<SyncResult> DeleteGridPortRuleDetail(string id, List<decimal> lineIds);

        List<GridPortRuleSettingDetailQueryDTO> SearchGridPortRuleSettingDetail(SearchParameters search);

        GridPortRuleSettingDetailEditDTO GetGridPortRuleSettingDetail(string guId);

        void InsertGridPortRuleSettingDetail(GridPortRuleSettingDetailEditDTO editDto);

        void UpdateGridPortRuleSettingDetail(GridPortRuleSettingDetailEditDTO editDto);

        /// <summary>
        /// Setting details are deleted by guid alone, with no rule id.
        /// </summary>
        List<SyncResult> DeleteGridPortRuleSettingDetail(List<string> guIds);
    }
}
