/*
 * Declares the SKU replenishment service contract: list queries, loading one edit DTO from a query
 * DTO, and batch deletion.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// GetSkuReplenishmentById takes a list query DTO rather than an id. DeleteSkuReplenishment
    /// takes SkuReplenishmentQueryDTO, which is a different type from the list DTO that the search
    /// returns.
    /// </summary>
    public interface ISkuReplenishmentService
    {
        /// <summary>
        /// 获得SkuReplenishment的查询Dto
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回与条件对应的SkuReplenishmentQueryDTO</returns>
        List<SkuReplenishmentListQueryDTO> GetSkuReplenishmentQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据dto查询
        /// </summary>
        /// <param name="skuReplenishmentQueryDTO"></param>
        /// <returns></returns>
        SkuReplenishmentListEditDTO GetSkuReplenishmentById(SkuReplenishmentListQueryDTO skuReplenishmentQueryDTO);

        /// <summary>
        /// 批量删除SkuReplenishments
        /// </summary>
        /// <param name="list">需要删除的集合</param>
        /// <returns>是否删除成功</returns>
        bool DeleteSkuReplenishment(List<SkuReplenishmentQueryDTO> list);
    }
}
