using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SKU property relations. Delete returns per-guid SyncResult entries, while Save returns one
    /// bool.
    /// </summary>
    public interface ISkuPropertyRelationService
    {
        /// <summary>
        /// 根据Id获取对应属性
        /// </summary>
        /// <param name="guid">Id</param>
        /// <returns>返回编辑Dto</returns>
        SkuPropertyRelationEditDTO GetSkuPropertyRelationEditDTOById(string guid);

        /// <summary>
        /// 根据查询条件获取其对应的属性
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>返回查询Dto集合</returns>
        List<SkuPropertyRelationQueryDTO> GetSkuPropertyRelationByParam(SearchParameters searchParameters);

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="guids">Sku属性ID集合</param>
        /// <returns>操作结果</returns>
        List<SyncResult> DeleteSkuPropertyRelationById(List<string> guids);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="editDto">编辑Dto</param>
        /// <returns>操作结果</returns>
        bool SaveSkuPropertyRelationEditDTO(SkuPropertyRelationEditDTO editDto);
    }
}
