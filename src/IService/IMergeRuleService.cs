using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 组盘单  服务接口
    /// </summary>
    public interface IMergeRuleService
    {
        /// <summary>
        /// 根据组盘单ID删除数据
        /// </summary>
        /// <param name="MergeRuleIDs"></param>
        /// <returns></returns>
        bool DeleteMergeRuleById(List<object[]> MergeRuleIDs);

        /// <summary>
        /// 删除组盘单明细
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        bool DeleteMergeDetail(List<MergeRuleDetailQueryDTO> list);

        /// <summary>
        /// 根据组盘单ID获取服务DTO
        /// </summary>
        /// <param name="MergeRuleId"></param>
        /// <returns></returns>
        MergeRuleEditDTO GetMergeRuleEditDTOById(string MergeRuleId);

        /// <summary>
        /// The three query methods below share the same SearchParameters shape.
        /// </summary>
        List<MergeRuleQueryDTO> GetMergeRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// Returns merge rule detail rows.
        /// </summary>
        List<MergeRuleDetailQueryDTO> GetMergeRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// Returns merge rule filter rows.
        /// </summary>
        List<MergeRuleFilterQueryDTO> GetMergeRuleFilterQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存组盘单
        /// </summary>
        /// <param name="MergeRuleDto">组盘单对象</param>
        /// <returns></returns>
        bool SaveMergeRule(MergeRuleEditDTO MergeRuleDto);

        /// <summary>
        /// 保存组盘单明细
        /// </summary>
        /// <param name="mergeRuleDetailEditDTO">组盘单明细对象</param>
        /// <returns></returns>
        bool SaveMergeRuleDetail(MergeRuleDetailEditDTO mergeRuleDetailEditDTO);
    }
}
