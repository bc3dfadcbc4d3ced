using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 预分配规则Service
    /// </summary>
    public interface IPreallocateRuleService
    {
        /// <summary>
        /// 批量删除预分配规则
        /// </summary>
        /// <param name="PreallocateRuleIDs">预分配规则代码</param>
        /// <returns></returns>
        bool DeletePreallocateRuleById(List<object[]> PreallocateRuleIDs);

        /// <summary>
        /// 批量删除预分配规则明细
        /// </summary>
        /// <param name="PreallocateRuleIDs">预分配规则代码</param>
        /// <returns></returns>
        bool DeletePreallocateRuleDetail(List<PreallocateRuleDetailQueryDTO> PreallocateRuleIDs);

        /// <summary>
        /// 根据Id获取详情
        /// </summary>
        /// <param name="PreallocateRuleId"></param>
        /// <returns></returns>
        PreallocateRuleEditDTO GetPreallocateRuleEditDTOById(string PreallocateRuleId);

        /// <summary>
        /// 按预分配规则明细删除id获取详情
        /// </summary>
        /// <param name="preallocateRuleDetailQueryDTO"></param>
        /// <returns></returns>
        PreallocateRuleDetailEditDTO GetPreallocateRuleDetailEditDTOById(PreallocateRuleDetailQueryDTO preallocateRuleDetailQueryDTO);

        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PreallocateRuleQueryDTO> GetPreallocateRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 按查询条件获取预分配规则明细查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PreallocateRuleDetailQueryDTO> GetPreallocateRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存预分配规则
        /// </summary>
        /// <param name="PreallocateRuleDto"></param>
        /// <returns></returns>
        bool SavePreallocateRule(PreallocateRuleEditDTO PreallocateRuleDto);

        /// <summary>
        /// 保存预分配规则明细
        /// </summary>
        /// <param name="PreallocateRuleDetailDTO"></param>
        /// <returns></returns>
        bool SavePreallocateRuleDetail(PreallocateRuleDetailEditDTO PreallocateRuleDetailDTO);

        /// <summary>
        /// Returns preallocate_rule entities, not the query DTOs returned by
        /// GetPreallocateRuleQueryDTOByParam.
        /// </summary>
        List<preallocate_rule> Search(SearchParameters searchParameters);
    }
}
