using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 数据默认规则服务
    /// </summary>
    public interface IDataDefaultRuleService
    {
        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="DataDefaultRuleIDs">规则标识集合</param>
        /// <returns></returns>
        bool DeleteDataDefaultRuleById(List<object[]> DataDefaultRuleIDs);
        /// <summary>
        /// Deletes the details and settings named in the query DTOs passed in, separate from
        /// deleting the rule.
        /// </summary>
        bool DeleteDataDefaultRuleDetail(List<DataDefaultRuleDetailQueryDTO> query);
        bool DeleteDataDefaultRuleSetting(List<DataDefaultRuleSettingQueryDTO> query);
        /// <summary>
        /// 按主键获取规则编辑对象
        /// </summary>
        /// <param name="DataDefaultRuleId">规则标识</param>
        /// <returns></returns>
        DataDefaultRuleEditDTO GetDataDefaultRuleEditDTOById(string DataDefaultRuleId);
        /// <summary>
        /// 获取规则明细
        /// </summary>
        /// <param name="query">规则信息</param>
        /// <returns></returns>
        DataDefaultRuleDetailEditDTO GetDataDefaultRuleDetailEditDTOById(DataDefaultRuleDetailQueryDTO query);
        /// <summary>
        /// 获取自动设置
        /// </summary>
        /// <param name="query">规则信息</param>
        /// <returns></returns>
        DataDefaultRuleSettingEditDTO GetDataDefaultRuleSettingEditDTOById(DataDefaultRuleSettingQueryDTO query);

        /// <summary>
        /// 规则查询
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        List<DataDefaultRuleQueryDTO> GetDataDefaultRuleQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// The detail and setting queries share SearchParameters with the rule query and return
        /// their own DTO types.
        /// </summary>
        List<DataDefaultRuleDetailQueryDTO> GetDataDefaultRuleDetailQueryDTOParam(SearchParameters seachParameters);
        List<DataDefaultRuleSettingQueryDTO> GetDataDefaultRuleSettingQueryDTOParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存规则
        /// </summary>
        /// <param name="DataDefaultRuleDto">规则编辑对象</param>
        /// <returns></returns>
        bool SaveDataDefaultRule(DataDefaultRuleEditDTO DataDefaultRuleDto);
        /// <summary>
        /// 保存规则
        /// </summary>
        /// <param name="DetailDto">规则编辑对象</param>
        /// <returns></returns>
        bool SaveDataDefaultRuleDetail(DataDefaultRuleDetailEditDTO DetailDto);
        /// <summary>
        /// 保存规则
        /// </summary>
        /// <param name="SettingDto">规则编辑对象</param>
        /// <returns></returns>
        bool SaveDataDefaultRuleSetting(DataDefaultRuleSettingEditDTO SettingDto);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns></returns>
        List<data_default_rule_setting> SearchDefaultSetting(SearchParameters searchParameters);

        /// <summary>
        /// 获取了默认设置
        /// </summary>
        /// <param name="id">对象标识</param>
        /// <returns></returns>
        List<data_default_rule_setting> GetDefaultSettings(string id);

        /// <summary>
        /// 获取了默认设置
        /// </summary>
        /// <param name="id">对象标识</param>
        /// <returns></returns>
        List<data_default_rule_setting> GetDefaultSettings(string id, decimal lineId);

        /// <summary>
        /// 获取默认设置
        /// </summary>
        /// <param name="guid">设置标识</param>
        /// <returns></returns>
        data_default_rule_setting GetDefaultSetting(string guid);

        /// <summary>
        /// 创建对象
        /// </summary>
        /// <param name="SettingDto"></param>
        string CreateDefaultSetting(DataDefaultRuleSettingEditDTO SettingDto);

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="SettingDto"></param>
        void EditDefaultSetting(DataDefaultRuleSettingEditDTO SettingDto);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="guid">设置标识</param>
        void DeleteDefaultSetting(string guid);
        /// <summary>
        /// Builds the rule id from the module id plus the rule's component values, like
        /// GenerateConstraintId.
        /// </summary>
        string GenerateDefaultRuleId(string moduleId, params object[] ids);

    }
}
