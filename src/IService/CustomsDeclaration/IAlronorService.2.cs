/*
 * One service contract for several warehouse jobs: batch receiving against a receipt, shipping
 * package edits, order lookup, review search, packing detail deletion, carrier waybill generation,
 * and two inventory lookups keyed by owner, sku and location. Results come back as DTOs, dynamic
 * objects or nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Alronor;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IAlronorService
    {
        /// <summary>
        /// All lines for one receipt arrive together, and one options object applies to the whole
        /// batch.
        /// </summary>
        ReceivingResult BatchReceiving(string receiptId, List<ReceivingInfo> details, ReceiptOptions options);

        void UpdateShippingPackage(List<ShippingPackingDetailListEditDTO> packingDetailList);

        dynamic SearchOrderByOrderOrWave(string orderId);


        /// <summary>
        /// 复核查询
        /// </summary>
        /// <param name="groupFields">扩展组合字段</param>
        /// <param name="extension">扩展附加参数</param>
        WaveReviewDTO SearchReviewInfo(SearchParameters search, List<string> groupFields, string extension);

        /// <summary>
        /// 删除单证
        /// </summary>
        void DeletePackingDetailList(string cartonNo, List<string> guids);

        /// <summary>
        /// The carrier interface data and the UDF update travel in the same call.
        /// </summary>
        void RegularCarrierGenerateWaybillNo(ThreeCarrierInterfaceDTO threeCarrierInterfaceDto, UpdateUdfDTO updateUdfDto);

        /// <summary>
        /// itf_trans事务表
        /// 查询LotAttributeN,LotAttributeO,LotAttributeP
        /// </summary>
        /// <param name="ownerId">货主</param>
        /// <param name="skuId">商品编码</param>
        /// <param name="loc">库位</param>
        List<dynamic> GetSAPLotAttrBySku(string ownerId, string skuId, string loc);

        /// <summary>
        /// 库位数量 skuqty
        /// </summary>
        List<dynamic> GetInventorySumBySkuLoc(string ownerId, string skuId, string loc);
    }
}
