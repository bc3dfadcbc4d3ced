using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for batch edit rules, their details, filter conditions and editable fields. A rule
    /// is keyed by its string ID alone. A detail is keyed by that ID plus a decimal line number, so
    /// deleting a detail needs both. In GetBatchEditRuleDetailQueryDTOParam, displayReferenceText
    /// defaults to true, so callers wanting otherwise must pass false. Editable fields can be read
    /// either as query DTOs or as batch_edit_field entities. GetListCondition takes the candidate
    /// IDs as one string and returns them as a list, given the filters and batch edit model. Saves
    /// and deletes report success as a bool.
    /// </summary>
    public interface IBatchEditRuleService
    {
        /// <summary>
        /// 删除批量修改规则
        /// </summary>
        /// <param name="ruleid">批量修改规则ID</param>
        /// <returns>返回结果：成功/失败</returns>
        bool DeleteBatchEditRuleById(string ruleid);
        /// <summary>
        /// 删除批量修改规则明细
        /// </summary>
        /// <param name="ruleid">批量修改规则ID</param>
        /// <param name="ruleLineId">明细行号</param>
        /// <returns>返回结果：成功/失败</returns>
        bool DeleteBatchEditRuleDetail(string ruleid,decimal ruleLineId);
        /// <summary>
        /// 获取一个批量修改规则实体
        /// </summary>
        /// <param name="ruleid">批量修改规则ID</param>
        /// <returns>返回批量修改规则实体</returns>
        BatchEditRuleEditDTO GetBatchEditRuleEditDTOById(string ruleid);
        /// <summary>
        /// 获取一个批量修改规则明细实体
        /// </summary>
        /// <param name="query">批量修改规则明细</param>
        /// <returns>返回批量修改规则明细实体</returns>
        BatchEditRuleDetailEditDTO GetBatchEditRuleDetailEditDTOById(BatchEditRuleDetailQueryDTO query);

        /// <summary>
        /// 根据批量修改规则 前两个条件（动态查询/查询条件框）进行查询，返回查询集合
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回批量修改规则集合</returns>
        List<BatchEditRuleQueryDTO> GetBatchEditRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 查询批量修改字段
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回批量修改字段</returns>
        List<BatchEditFieldQueryDTO> GetBatchEditFieldQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 通过ID获取关联批量修改规则明细列表
        /// </summary>
        /// <param name="args">查询条件</param>
        /// <param name="displayReferenceText">是否返回可视化文本</param>
        /// <returns>返回批量修改规则明细集合</returns>
        List<BatchEditRuleDetailQueryDTO> GetBatchEditRuleDetailQueryDTOParam(SearchParameters args,bool displayReferenceText=true);
        /// <summary>
        /// 获取流程规则集合
        /// </summary>
        /// <param name="args">查询条件</param>
        /// <returns>返回流程规则条件集合</returns>
        List<BatchEditRuleFilterQueryDTO> GetBatchEditRuleFilterQueryDTOParam(SearchParameters args);
        /// <summary>
        /// 保存批量修改规则
        /// </summary>
        /// <param name="BatchEditRuleDto">批量修改规则</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveBatchEditRule(BatchEditRuleEditDTO BatchEditRuleDto);
        /// <summary>
        /// 保存批量修改规则明细
        /// </summary>
        /// <param name="DetailDto">批量修改规则</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveBatchEditRuleDetail(BatchEditRuleDetailEditDTO DetailDto);

        /// <summary>
        /// 获取条件后的ID
        /// </summary>
        /// <param name="filterList">过滤条件</param>
        /// <param name="batchModel">批量修改对象</param>
        /// <param name="ids">查询ID</param>
        /// <returns>ID</returns>
        List<string> GetListCondition(List<BatchEditRuleFilterQueryDTO> filterList, BatchEditModelEditDTO batchModel, string ids);
        
        /// <summary>
        /// 查询批量修改字段
        /// </summary>
        /// <param name="seachParameters">searchParameters</param>
        /// <returns>批量修改字段</returns>
        List<batch_edit_field> SearchBatchEditFields(SearchParameters seachParameters);
    }
}
