/*
 * Declares members over three record levels, data default rules, their details and their settings,
 * each with get, search, save and delete. Rules are fetched by a string id, while details and
 * settings are fetched and deleted by passing query DTOs. A second set of setting members works
 * with data_default_rule_setting entities addressed by a guid string.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IDataDefaultRuleService
    {
        /// <summary>
        /// Each key is an object array, so one rule key can hold several values.
        /// </summary>
        bool DeleteDataDefaultRuleById(List<object[]> DataDefaultRuleIDs);

        /// <summary>
        /// Deletes details by passing query DTOs rather than ids, and the same holds for settings.
        /// </summary>
        bool DeleteDataDefaultRuleDetail(List<DataDefaultRuleDetailQueryDTO> query);

        bool DeleteDataDefaultRuleSetting(List<DataDefaultRuleSettingQueryDTO> query);

        DataDefaultRuleEditDTO GetDataDefaultRuleEditDTOById(string DataDefaultRuleId);

        /// <summary>
        /// The lookup key is a whole DataDefaultRuleDetailQueryDTO rather than a single id.
        /// </summary>
        DataDefaultRuleDetailEditDTO GetDataDefaultRuleDetailEditDTOById(DataDefaultRuleDetailQueryDTO query);

        DataDefaultRuleSettingEditDTO GetDataDefaultRuleSettingEditDTOById(DataDefaultRuleSettingQueryDTO query);

        List<DataDefaultRuleQueryDTO> GetDataDefaultRuleQueryDTOByParam(SearchParameters seachParameters);

        List<DataDefaultRuleDetailQueryDTO> GetDataDefaultRuleDetailQueryDTOParam(SearchParameters seachParameters);

        List<DataDefaultRuleSettingQueryDTO> GetDataDefaultRuleSettingQueryDTOParam(SearchParameters seachParameters);

        bool SaveDataDefaultRule(DataDefaultRuleEditDTO DataDefaultRuleDto);

        bool SaveDataDefaultRuleDetail(DataDefaultRuleDetailEditDTO DetailDto);

        bool SaveDataDefaultRuleSetting(DataDefaultRuleSettingEditDTO SettingDto);

        List<data_default_rule_setting> SearchDefaultSetting(SearchParameters searchParameters);

        /// <summary>
        /// Overloaded: this form takes only id, and the next form adds a decimal lineId.
        /// </summary>
        List<data_default_rule_setting> GetDefaultSettings(string id);

        List<data_default_rule_setting> GetDefaultSettings(string id, decimal lineId);

        data_default_rule_setting GetDefaultSetting(string guid);

        /// <summary>
        /// Returns a string, whereas SaveDataDefaultRuleSetting takes the same DTO type and returns
        /// a bool.
        /// </summary>
        string CreateDefaultSetting(DataDefaultRuleSettingEditDTO SettingDto);

        void EditDefaultSetting(DataDefaultRuleSettingEditDTO SettingDto);

        void DeleteDefaultSetting(string guid);

        /// <summary>
        /// params object[] lets callers pass any number of extra id values after moduleId,
        /// including none.
        /// </summary>
        string GenerateDefaultRuleId(string moduleId, params object[] ids);

    }
}
