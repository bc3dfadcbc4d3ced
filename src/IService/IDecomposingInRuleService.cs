using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Decomposing-in rules; header and detail each have their own get, save and delete methods.
    /// </summary>
    public interface IDecomposingInRuleService
    {
        /// <summary>
        /// 获取拆入规则数据
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns></returns>
        List<DecomposingInRuleQueryDTO> GetDecomposingRuleQueryDTOByParam(SearchParameters searchParameters);

        /// <summary>
        /// 按主键获取拆入规则编辑对象
        /// </summary>
        /// <param name="decomposingInRuleID">拆入规则标识</param>
        /// <returns></returns>
        DecomposingInRuleEditDTO GetDecomposingRuleEditDTOById(string decomposingInRuleID);

        /// <summary>
        /// 保存拆入规则
        /// </summary>
        /// <param name="decomposingRule">拆入规则编辑对象</param>
        /// <returns></returns>
        bool SaveDecomposingRule(DecomposingInRuleEditDTO decomposingRule);

        /// <summary>
        /// 获取拆入规则明细视图
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns></returns>
        List<DecomposingInRuleDetailQueryDTO> GetDetailQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 获取拆入规则明细
        /// </summary>
        /// <param name="detail">拆入规则明细</param>
        /// <returns></returns>
        DecomposingInRuleDetailEditDTO GetDecomposingInRuleDetailEditDTOById(DecomposingInRuleDetailEditDTO detail);

        /// <summary>
        /// 删除拆入规则
        /// </summary>
        /// <param name="decomposingInRuleIDs">拆入规则标识集合</param>
        /// <returns></returns>
        bool DeleteDecomposingInRuleById(List<string> decomposingInRuleIDs);

        /// <summary>
        /// 删除拆入规则明细
        /// </summary>
        /// <param name="list">拆入规则明细</param>
        /// <returns>删除的主键集合</returns>
        List<string> DeleteDecomposingInRuleDetail(List<DecomposingInRuleDetailQueryDTO> list);

        /// <summary>
        /// 保存拆入规则明细
        /// </summary>
        /// <param name="dto">对象实体</param>
        /// <returns></returns>
        bool SaveDecomposingInRuleDetail(DecomposingInRuleDetailEditDTO dto);
    }
}
