/*
 * Maintains consumables match rules at three levels, the rule, its details and its settings, each
 * with Get, Search, Create, Edit and Delete. Rule-level delete takes an id alone, while detail and
 * setting deletes take an id plus a guid. GenerateSettingMaxLineId returns a decimal line id for
 * settings, and Init takes an id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Setting.ConsumablesMatchRule
{
   public interface IConsumablesMatchRuleService
    {
        #region 耗材包材匹配规则
        consumables_match_rule Get(string id);

        List<consumables_match_rule> Search(SearchParameters search);

        string Create(ConsumablesMatchRuleEditDTO entity);

        void Edit(ConsumablesMatchRuleEditDTO entity);

        void Delete(string id);
        #endregion

        #region 耗材包材匹配规则明细
        consumables_match_rule_detail GetDetail(string id);

        List<consumables_match_rule_detail> SearchDetail(SearchParameters search);

        string CreateDetail(ConsumablesMatchRuleDetailEditDTO entity);

        void EditDetail(ConsumablesMatchRuleDetailEditDTO entity);

        void DeleteDetail(string id, string guid);
        #endregion

        #region 耗材包材匹配规则设置
        consumables_match_rule_setting GetSetting(string id);

        List<consumables_match_rule_setting> SearchSetting(SearchParameters search);

        string CreateSetting(ConsumablesMatchRuleSettingEditDTO entity);

        void EditSetting(ConsumablesMatchRuleSettingEditDTO entity);

        void DeleteSetting(string id, string guid);

        decimal GenerateSettingMaxLineId();
        #endregion

        void Init(string id);
    }
}
