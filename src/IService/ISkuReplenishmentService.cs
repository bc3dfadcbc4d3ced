using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SKU replenishment rules: query, get a single rule and batch delete. Get and delete take
    /// query DTOs rather than plain ids.
    /// </summary>
    public interface ISkuReplenishmentService
    {
        /// <summary>
        /// 根据用户输入的WHERE条件数据查询【sku_replenishment】商品补货规则服务
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuReplenishmentListQueryDTO> GetSkuReplenishmentQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据补货规则Id 获取补货规则
        /// </summary>
        /// <param name="skuReplenishmentQueryDTO"></param>
        /// <returns></returns>
        SkuReplenishmentListEditDTO GetSkuReplenishmentById(SkuReplenishmentListQueryDTO skuReplenishmentQueryDTO);

        /// <summary>
        /// 根据补货规则Id 删除补货规则
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        bool DeleteSkuReplenishment(List<SkuReplenishmentQueryDTO> list);
    }
}
