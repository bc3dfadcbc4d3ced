using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for inbound validation rules, their detail lines and the order, SKU and store
    /// filters attached to each detail.
    /// </summary>
    public interface IValidationInRuleService
    {
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ValidationInRuleIDs"></param>
        /// <returns></returns>
        bool DeleteValidationInRuleById(List<object[]> ValidationInRuleIDs);

        /// <summary>
        /// Loads the rule header by its single string key.
        /// </summary>
        ValidationInRuleEditDTO GetValidationInRuleEditDTOById(string ValidationInRuleId);

        /// <summary>
        /// Detail lines use a composite key, so the key parts are passed in key order.
        /// </summary>
        ValidationInRuleDetailEditDTO GetValidationInRuleDetailEditDTOById(params object[] ValidationInRuleId);

        /// <summary>
        /// 通过动态查询条件获取，用于展示
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ValidationInRuleQueryDTO> GetValidationInRuleQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 获取编辑DTO
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ValidationInRuleDetailEditDTO> GetValidationInRuleDetailEditDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 获取明细/门店信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ValidationInRuleDetailQueryDTO> GetValidationInRuleDetailQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 获取订单筛选
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ValidationInRuleOrderFilterQueryDTO> GetValidationInRuleOrderFilterQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 获取SKU筛选
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ValidationInRuleSkuFilterQueryDTO> GetValidationInRuleSkuFilterQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// Returns the filter rows whose DTO is named rdh, used the same way as the order and SKU
        /// filter queries.
        /// </summary>
        List<ValidationInRulerdhFilterQueryDTO> GetValidationInRulerdhFilterQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="ValidationInRuleDto"></param>
        /// <returns></returns>
        bool SaveValidationInRule(ValidationInRuleEditDTO ValidationInRuleDto);
        /// <summary>
        /// 保存明细
        /// </summary>
        /// <returns></returns>
        bool SaveValidationInRuleDetail(ValidationInRuleDetailEditDTO args);
        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="validationList"></param>
        /// <returns></returns>
        bool DeleteValidationInRuleDetail(List<ValidationInRuleDetailQueryDTO> validationList);
    }
}
