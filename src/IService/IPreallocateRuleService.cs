using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for preallocation rules, made up of a header and detail rows. Header deletion takes
    /// composite keys as object arrays. Detail lookup and deletion take query DTOs rather than IDs,
    /// so those DTOs must carry the full detail key. Search returns entities where the other
    /// queries return DTOs.
    /// </summary>
    public interface IPreallocateRuleService
    {
        /// <summary>
        /// 通过ID删除PreallocateRule
        /// </summary>
        /// <param name="PreallocateRuleIDs"></param>
        bool DeletePreallocateRuleById(List<object[]> PreallocateRuleIDs);

        /// <summary>
        /// 通过ID删除PreallocateRuleDetail
        /// </summary>
        /// <param name="PreallocateRuleIDs"></param>
        bool DeletePreallocateRuleDetail(List<PreallocateRuleDetailQueryDTO> PreallocateRuleIDs);

        /// <summary>
        /// 通过ID获取PreallocateRuleEditDTO
        /// </summary>
        /// <param name="PreallocateRuleId"></param>
        /// <returns></returns>
        PreallocateRuleEditDTO GetPreallocateRuleEditDTOById(string PreallocateRuleId);

        /// <summary>
        /// 通过ID获取PreallocateRuleDetailEditDTO
        /// </summary>
        /// <param name="preallocateRuleDetailQueryDTO"></param>
        /// <returns></returns>
        PreallocateRuleDetailEditDTO GetPreallocateRuleDetailEditDTOById(PreallocateRuleDetailQueryDTO preallocateRuleDetailQueryDTO);

        /// <summary>
        /// 通过条件获取PreallocateRule
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PreallocateRuleQueryDTO> GetPreallocateRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 通过条件获取PreallocateRuleDetail
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PreallocateRuleDetailQueryDTO> GetPreallocateRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存PreallocateRule
        /// </summary>
        /// <param name="PreallocateRuleDto"></param>
        /// <returns></returns>
        bool SavePreallocateRule(PreallocateRuleEditDTO PreallocateRuleDto);

        /// <summary>
        /// 保存PreallocateRuleDetail
        /// </summary>
        /// <param name="PreallocateRuleDetailDTO"></param>
        /// <returns></returns>
        bool SavePreallocateRuleDetail(PreallocateRuleDetailEditDTO PreallocateRuleDetailDTO);

        /// <summary>
        /// 根据条件获取规则主
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<preallocate_rule> Search(SearchParameters searchParameters);
    }
}
