/*
 * Declares the contract for validation rules and their detail, order-filter and SKU-filter rows.
 * Header rules are fetched by a plain string id, but a single detail is fetched by passing a
 * detail query row back in. A row returned by the detail search can therefore go straight to the
 * detail getter. Deletes and saves report only a bool, with no per-row results.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IValidationOtRuleService
    {
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ValidationOtRuleIDs"></param>
        /// <returns></returns>
        bool DeleteValidationOtRuleById(List<object[]> ValidationOtRuleIDs);

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        bool DeleteValidationOtRuleDetail(List<ValidationOtRuleDetailQueryDTO> args);

        /// <summary>
        /// Takes the header id as one string, while header delete takes a list of key arrays.
        /// </summary>
        ValidationOtRuleEditDTO GetValidationOtRuleEditDTOById(string ValidationOtRuleId);

        /// <summary>
        /// The key is a whole detail query row rather than separate id values.
        /// </summary>
        ValidationOtRuleDetailEditDTO GetValidationOtRuleDetailEditDTOById(ValidationOtRuleDetailQueryDTO query);

        /// <summary>
        /// 通过动态查询条件
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ValidationOtRuleQueryDTO> GetValidationOtRuleQueryDTOByParam(SearchParameters seachParameters);

        List<ValidationOtRuleDetailQueryDTO> GetValidationOtRuleDetailQueryDTOParam(SearchParameters seachParameters);

        /// <summary>
        /// The order and SKU filter searches take the same dynamic search input as the header
        /// search but each return their own row type.
        /// </summary>
        List<ValidationOtRuleOrderFilterQueryDTO> GetValidationOtRuleOrderFilterQueryDTOParam(SearchParameters seachParameters);

        List<ValidationOtRuleSkuFilterQueryDTO> GetValidationOtRuleSkuFilterQueryDTOParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="ValidationOtRuleDto"></param>
        /// <returns></returns>
        bool SaveValidationOtRule(ValidationOtRuleEditDTO ValidationOtRuleDto);
        /// <summary>
        /// 保存出库分配限制明细
        /// </summary>
        /// <param name="validationOtRuleDetailEditDTO"></param>
        /// <returns></returns>
        bool SaveValidationOtRuleDetail(ValidationOtRuleDetailEditDTO validationOtRuleDetailEditDTO);
    }
}
