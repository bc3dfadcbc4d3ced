using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Inbound sampling rules, their detail lines and the receipt filters used to pick them.
    /// GetQcRuleDetailEditDTOById takes its key as params object[], so the parts of a composite key
    /// are passed as separate values. GetRulDetails accepts several rule ids at once and returns
    /// the raw qc_rule_detail rows.
    /// </summary>
    public interface IQcRuleService
    {
        /// <summary>
        /// 删除质检品质管理
        /// </summary>
        /// <param name="QcRuleIDs">质检品质管理id</param>
        /// <returns></returns>
        bool DeleteQcRuleById(List<object[]> QcRuleIDs);

        /// <summary>
        /// 获取入库抽检规则的编辑DTO
        /// </summary>
        /// <param name="QcRuleId">入库抽检规则Id</param>
        QcRuleEditDTO GetQcRuleEditDTOById(string QcRuleId);
        /// <summary>
        /// 获取入库抽检规则明晰的编辑DTO
        /// </summary>
        /// <param name="QcRuleId">入库抽检规则Id</param>
        QcRuleDetailEditDTO GetQcRuleDetailEditDTOById(params object[] QcRuleId);

        /// <summary>
        /// 根据查询条件获取质检品质管理列表DTO
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        List<QcRuleQueryDTO> GetQcRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据查询条件获取入库单据筛选条件列表DTO
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        List<QcRuleDetailFilterQueryDTO> GetQcRuleDetailFilterQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// Returns the receipt-level filter rows of rules matching the search, as
        /// QcRuleReceiptFilterQueryDTO.
        /// </summary>
        List<QcRuleReceiptFilterQueryDTO> GetQcRuleReceiptFilterQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 根据查询条件获取质检品质管理明细列表DTO
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        List<QcRuleDetailQueryDTO> GetQcRuleDetailQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存入库抽检规则
        /// </summary>
        /// <param name="QcRuleDto">入库抽检规则Model</param>
        /// <returns></returns>
        bool SaveQcRule(QcRuleEditDTO QcRuleDto);
        /// <summary>
        /// 保存入库抽检规则明细
        /// </summary>
        /// <param name="QcRuleDetailDTO">入库抽检规则明细Model</param>
        /// <returns></returns>
        bool SaveQcRuleDetail(QcRuleDetailEditDTO QcRuleDetailDTO);

        /// <summary>
        /// 删除质检品质管理明细
        /// </summary>
        /// <param name="dto">质检品质管理明细</param>
        /// <returns></returns>
        bool DeleteQcRuleDetail(List<QcRuleDetailQueryDTO> dto);

        /// <summary>
        /// 获取质检品质管理明细
        /// </summary>
        /// <param name="ruleIds">抽检规则Id</param>
        List<qc_rule_detail> GetRulDetails(IEnumerable<string> ruleIds);
    }
}
