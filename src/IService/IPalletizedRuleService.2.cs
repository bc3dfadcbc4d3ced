using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 码盘规则Service
    /// </summary>
    public interface IPalletizedRuleService
    {
        /// <summary>
        /// 批量删除码盘规则
        /// </summary>
        /// <param name="PalletizedRuleIDs">码盘规则代码</param>
        /// <returns></returns>
        bool DeletePalletizedRuleById(List<object[]> PalletizedRuleIDs);

        /// <summary>
        /// 根据Id获取详情
        /// </summary>
        /// <param name="PalletizedRuleId"></param>
        /// <returns></returns>
        PalletizedRuleEditDTO GetPalletizedRuleEditDTOById(string PalletizedRuleId);

        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PalletizedRuleQueryDTO> GetPalletizedRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存码盘规则
        /// </summary>
        /// <param name="PalletizedRuleDto"></param>
        /// <returns></returns>
        bool SavePalletizedRule(PalletizedRuleEditDTO PalletizedRuleDto);

        /// <summary>
        /// Saves imported palletized rules. The operation is passed as a string, and the rows
        /// arrive untyped as objects.
        /// </summary>
        List<object> SaveImportPalletizedRule(string operation,List<object> objectList);


    }
}
