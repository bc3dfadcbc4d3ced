using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.Interfaces.Base;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 合并规则服务
    /// </summary>
    public interface IMergeRuleService
    {
        /// <summary>
        /// 批量删除
        /// <param name="MergeRuleIDs">合并规则ID</param>
        /// <returns>是否批量删除成功</returns>
        /// </summary>
        bool DeleteMergeRuleById(List<object[]> MergeRuleIDs);

        /// <summary>
        /// 批量删除条件
        /// </summary>
        /// <param name="list"></param>
        /// <returns>是否批体删除条件成功</returns>
        bool DeleteMergeDetail(List<MergeRuleDetailQueryDTO> list);

        /// <summary>
        /// 获取编辑对象信息
        /// <param name="MergeRuleId">合并规则ID</param>
        /// <returns>返回编辑对象信息</returns>
        /// </summary>
        MergeRuleEditDTO GetMergeRuleEditDTOById(string MergeRuleId);

        /// <summary>
        /// 获取集合
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<MergeRuleQueryDTO> GetMergeRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取明细集合
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<MergeRuleDetailQueryDTO> GetMergeRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取过滤条件
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<MergeRuleFilterQueryDTO> GetMergeRuleFilterQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存
        /// <param name="MergeRuleDto">合并规则ID</param>
        /// <returns>返回编辑对象信息</returns>
        /// </summary>
        bool SaveMergeRule(MergeRuleEditDTO MergeRuleDto);

        /// <summary>
        /// 保存条件
        /// </summary>
        /// <param name="mergeRuleDetailEditDTO"></param>
        /// <returns></returns>
        bool SaveMergeRuleDetail(MergeRuleDetailEditDTO mergeRuleDetailEditDTO);
    }
}
