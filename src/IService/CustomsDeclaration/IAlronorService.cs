/*
 * Declares a client-specific service contract covering batch receiving, packing-detail edits,
 * order and review lookups, waybill generation, and SAP lot and inventory queries by SKU and
 * location. It holds only signatures, so all behaviour sits in whichever class implements it.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Alronor;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.CustomsDeclaration.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CustomsCommon;
using SCM.WMS7.DTO.Query.InventoryLedger;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IAlronorService
    {
        /// <summary>
        /// Receives several detail lines against one receipt in a single call, using the given
        /// options, and returns a ReceivingResult instead of throwing per line.
        /// </summary>
        ReceivingResult BatchReceiving(string receiptId, List<ReceivingInfo> details, ReceiptOptions options);
        void UpdateShippingPackage(List<ShippingPackingDetailListEditDTO> packingDetailList);
        /// <summary>
        /// Returns dynamic, so callers get no compile-time check on the shape of the result.
        /// </summary>
        dynamic SearchOrderByOrderOrWave(string orderId);
        WaveReviewDTO SearchReviewInfo(SearchParameters search, List<string> groupFields, string extension);
        /// <summary>
        /// 删除装箱信息
        /// </summary>
        /// <param name="cartonNo">箱号</param>
        /// <param name="guids">guid集合</param>
        void DeletePackingDetailList(string cartonNo, List<string> guids);
        /// <summary>
        /// 普通承运商生成运单
        /// </summary>
       void RegularCarrierGenerateWaybillNo(ThreeCarrierInterfaceDTO threeCarrierInterfaceDto, UpdateUdfDTO updateUdfDto);
        /// <summary>
        /// Takes the same owner, SKU and location parameters as GetInventorySumBySkuLoc, and like
        /// it returns untyped rows.
        /// </summary>
        List<dynamic> GetSAPLotAttrBySku(string ownerId, string skuId, string loc);
        List<dynamic> GetInventorySumBySkuLoc(string ownerId, string skuId, string loc);
    }
}
