/*
 * Declares grid port rules at three levels. The rule itself is keyed by a string id, its detail
 * lines by the rule id plus a decimal line id, and setting detail rows by guid. Each level has
 * search, get, insert or create, update or edit, and delete, and every delete returns a list of
 * SyncResult.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IGridPortRuleService
    {
        List<GridPortRuleQueryDTO> SearchGridPortRule(SearchParameters search);

        GridPortRuleEditDTO GetGridPortRule(string id);

        void InsertGridPortRule(GridPortRuleEditDTO editDto);

        List<SyncResult> DeleteGridPortRule(List<string> ids);

        void UpdateGridPortRule(GridPortRuleEditDTO editDto);

        #region GridPortRuleDetail
        List<GridPortRuleDetailQueryDTO> SearchGridPortRuleDetail(SearchParameters search);
        
        /// <summary>
        /// Here lineId is a nullable decimal, whereas DeleteGridPortRuleDetail takes non-nullable
        /// decimal line ids.
        /// </summary>
        GridPortRuleDetailEditDTO GetGridPortRuleDetail(string id,decimal? lineId);

        void CreateDetail(GridPortRuleDetailEditDTO editDto);

        void EditDetail(GridPortRuleDetailEditDTO editDto);

        List<SyncResult> DeleteGridPortRuleDetail(string id, List<decimal> lineIds);
        #endregion

        #region GridPortRuleSettingDetail
        List<GridPortRuleSettingDetailQueryDTO> SearchGridPortRuleSettingDetail(SearchParameters search);
        GridPortRuleSettingDetailEditDTO GetGridPortRuleSettingDetail(string guId);
        
        void InsertGridPortRuleSettingDetail(GridPortRuleSettingDetailEditDTO editDto);

        void UpdateGridPortRuleSettingDetail(GridPortRuleSettingDetailEditDTO editDto);

        List<SyncResult>  DeleteGridPortRuleSettingDetail(List<string> guIds);
        #endregion
    }
}
