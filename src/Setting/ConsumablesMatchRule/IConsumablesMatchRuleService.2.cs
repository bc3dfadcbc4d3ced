/*
 * Declares upkeep of consumables match rules on three levels: the rule, its details and its
 * settings. Each level has get, search, create, edit and delete. Create calls return a string id,
 * search calls take generic SearchParameters, and Init takes an id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.ConsumablesMatchRule
{
    /// <summary>
    /// 耗材匹配规则服务
    /// </summary>
    public interface IConsumablesMatchRuleService
    {
        consumables_match_rule Get(string id);
        List<consumables_match_rule> Search(SearchParameters search);
        string Create(ConsumablesMatchRuleEditDTO entity);
        void Edit(ConsumablesMatchRuleEditDTO entity);
        void Delete(string id);


        /// <summary>
        /// 详情
        /// </summary>
        consumables_match_rule_detail GetDetail(string id);
        List<consumables_match_rule_detail> SearchDetail(SearchParameters search);
        string CreateDetail(ConsumablesMatchRuleDetailEditDTO entity);
        void EditDetail(ConsumablesMatchRuleDetailEditDTO entity);
        /// <summary>
        /// Detail and setting rows are deleted by an id together with a guid, not by id alone.
        /// </summary>
        void DeleteDetail(string id, string guid);

        /// <summary>
        /// 设置
        /// </summary>
        consumables_match_rule_setting GetSetting(string id);
        List<consumables_match_rule_setting> SearchSetting(SearchParameters search);
        string CreateSetting(ConsumablesMatchRuleSettingEditDTO entity);
        void EditSetting(ConsumablesMatchRuleSettingEditDTO entity);
        void DeleteSetting(string id, string guid);
        /// <summary>
        /// Returns a decimal line id for settings, matching the decimal line ids used elsewhere in
        /// this module.
        /// </summary>
        decimal GenerateSettingMaxLineId();
        void Init(string id);
    }
}
