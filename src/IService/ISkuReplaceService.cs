/*
 * Declares the SKU replacement contract. It covers maintaining, importing and deleting replacement
 * records, and looking up or computing replacement ratio quantities for an owner and SKU. The
 * calculation takes the order, its detail line, the quantity of the main product already allocated
 * and the lot attributes. A pack service can be supplied through SetSkuPackService.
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
        List<SkuReplaceQueryDTO> GetSkuReplaceByParam(SearchParameters searchParameters);

        /// <summary>
        /// Returns the sku_replace model row, not an edit DTO, while SaveskuReplaceEdit takes an
        /// edit DTO and returns a string.
        /// </summary>
        sku_replace GetSkuReplaceEditById(string id);

        string SaveskuReplaceEdit(SkuReplaceEditDTO skuReplaceEditDTO);

        List<SkuReplaceEditDTO> GetSkuPackEditByParam(SearchParameters searchParameters);

        /// <summary>
        /// Import returns a list of objects rather than SyncResult values.
        /// </summary>
        List<object> SaveImport(List<SkuReplaceEditDTO> skuRepalceList);

        /// <summary>
        /// Deletes records by guid and reports the outcome as SyncResult values.
        /// </summary>
        List<SyncResult> DeleteById(List<string> guids);
        /// <summary>
        /// 计算所有可替代产品与订单明细的配货量
        /// </summary>
        /// <param name="order"></param>
        /// <param name="detail"></param>
        /// <param name="allocatedQty">已配货的主产品的数量</param>
        /// <param name="lot"></param>
        /// <returns></returns>
        List<SkuReplaceRatioQty> CalcAllSkuReplaceRatioQty(shipping_order order, shipping_order_detail detail, decimal allocatedQty, DTO.Query.LotAttributeDTO lot);
        /// <summary>
        /// 查找加载所有的替代产品比例
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        List<SkuReplaceRatioQty> GetAllSkuReplaceRatioQty(string ownerId, string skuId);
        /// <summary>
        /// 基于Sku查找所有替代产品
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="replaceSkuId"></param>
        /// <returns></returns>
        SkuReplaceRatioQty GetSkuReplaceRatioQty(string ownerId, string skuId, string replaceSkuId);
        /// <summary>
        /// 给服务对象设置Sku单位服务
        /// </summary>
        /// <param name="skuPackService"></param>
        void SetSkuPackService(ISkuPackService skuPackService);
    }
}
