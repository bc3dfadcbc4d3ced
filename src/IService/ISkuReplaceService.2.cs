/*
 * Declares the SKU substitution service contract: querying, editing, importing and deleting
 * substitution records, and looking up or calculating substitution ratios for an owner and SKU.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuReplaceService
    {
        /// <summary>
        /// 根据查询条件获取数据库实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<SkuReplaceQueryDTO> GetSkuReplaceByParam(SearchParameters searchParameters);

        /// <summary>
        /// 获取编辑实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        sku_replace GetSkuReplaceEditById(string id);

        /// <summary>
        /// 保存Edit
        /// </summary>
        /// <param name="skuReplaceEditDTO"></param>
        /// <returns></returns>
        string SaveskuReplaceEdit(SkuReplaceEditDTO skuReplaceEditDTO);

        /// <summary>
        /// 查询获取
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<SkuReplaceEditDTO> GetSkuPackEditByParam(SearchParameters searchParameters);

        /// <summary>
        /// Import takes typed edit DTOs but returns List&lt;object&gt;.
        /// </summary>
        List<object> SaveImport(List<SkuReplaceEditDTO> skuRepalceList);

        List<SyncResult> DeleteById(List<string> guids);

        /// <summary>
        /// 计算替代率
        /// </summary>
        /// <returns></returns>
        List<SkuReplaceRatioQty> CalcAllSkuReplaceRatioQty(shipping_order order, shipping_order_detail detail, decimal allocatedQty, LotAttributeDTO lot);

        /// <summary>
        /// Looks up ratios by owner and SKU. GetSkuReplaceRatioQty below adds a replacement SKU id
        /// and returns a single entry.
        /// </summary>
        List<SkuReplaceRatioQty> GetAllSkuReplaceRatioQty(string ownerId, string skuId);

        SkuReplaceRatioQty GetSkuReplaceRatioQty(string ownerId, string skuId, string replaceSkuId);

        /// <summary>
        /// Accepts an ISkuPackService instance from the caller.
        /// </summary>
        void SetSkuPackService(ISkuPackService skuPackService);
    }
}
