using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for palletizing rules. Delete takes composite keys as object arrays, so each array
    /// must hold the key parts in the order the implementation expects. The import save takes an
    /// operation string and untyped objects, and returns a list of objects.
    /// </summary>
    public interface IPalletizedRuleService
    {
        /// <summary>
        /// 通过ID删除PalletizedRule
        /// </summary>
        /// <param name="PalletizedRuleIDs"></param>
        bool DeletePalletizedRuleById(List<object[]> PalletizedRuleIDs);

        /// <summary>
        /// 通过ID获取PalletizedRuleEditDTO
        /// </summary>
        /// <param name="PalletizedRuleId"></param>
        /// <returns></returns>
        PalletizedRuleEditDTO GetPalletizedRuleEditDTOById(string PalletizedRuleId);

        /// <summary>
        /// 通过条件获取PalletizedRule
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PalletizedRuleQueryDTO> GetPalletizedRuleQueryDTOByParam(SearchParameters seachParameters);
        
        /// <summary>
        /// 保存PalletizedRule
        /// </summary>
        /// <param name="PalletizedRuleDto"></param>
        /// <returns></returns>
        bool SavePalletizedRule(PalletizedRuleEditDTO PalletizedRuleDto);

        /// <summary>
        /// 保存组托规则导入
        /// </summary>
        /// <param name="objectList">组托规则导入信息</param>
        /// <returns>保存组托规则操作的guid集合</returns>
        List<object> SaveImportPalletizedRule(string operation, List<object> objectList);
    }
}
