/*
 * Declares operations for receiving by SKU, rejecting receipts, location moves, putaway sampling
 * and confirmation, return orders, manual allocation, picking and shipping-order creation. Most
 * members take explicit ids, quantities and a LotAttributeEditDTO rather than relying on setters.
 * SetIsConvertValue is the one setter, so its flag stays on the instance for later calls. Three
 * lookups return object, leaving callers to cast the results.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Scheduler;
using SCM.Contract.WMS7.IService.WMS7Service.Base.CustomsDeclaration;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7.Interfaces.Scheduler;
using SCM.Contract.WMS7.Interfaces.CustomsDeclaration;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.Prilalix;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 服务接口
    /// </summary>
    public interface IPrilalixService
    {
        /// <summary>
        /// Receives a quantity against one receipt line, identified by receiptId and a decimal
        /// lineId, together with the lot attributes and a list of user ids.
        /// </summary>
        void ReceivingBySku(string receiptId, decimal lineId, string skuId, LotAttributeEditDTO lot, decimal receivedQty, 
            List<string> userIds);

        /// <summary>
        /// RejectReceiving targets one line and quantity; BatchRejectReceiving below takes only the
        /// receipt id and the reason.
        /// </summary>
        void RejectReceiving(string receiptId, decimal lineId, string damageReasonSc, decimal receivedQty);

        void BatchRejectReceiving(string receiptId, string damageReasonSc);

        /// <summary>
        /// Moves a quantity of one SKU from loc to toLoc; the two location strings sit next to each
        /// other, so a swapped call compiles without error.
        /// </summary>
        void WholeLocMove(string skuId, string loc, string toLoc, decimal moveQty, List<string> ownerIds, LotAttributeEditDTO lot);

        /// <summary>
        /// 验收抽检查找
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        object PutawaySamplingSearch(string receiptId);

        /// <summary>
        /// 验收抽检
        /// </summary>
        /// <param name="receiptId"></param>
        void PutawaySampling(string receiptId, string samplingResult);


        /// <summary>
        /// 上架任务查找
        /// </summary>
        object PutawayTask(string receiptId, string skuId, 
            LotAttributeEditDTO lot, decimal putawayQty, string logId);

        /// <summary>
        /// 上架
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="putawayQty"></param>
        /// <param name="loc"></param>
        void PutawayConfirm(string receiptId, string skuId, 
            LotAttributeEditDTO lot, decimal putawayQty, string loc);

        /// <summary>
        /// Returns object like the putaway lookups above; the shape is fixed by the implementation.
        /// </summary>
        object GetReturnOrderInfo(string skuId, LotAttributeEditDTO lot, string loc);

        /// <summary>
        /// Takes thirteen positional parameters, many of them strings, so named arguments guard
        /// against silent swaps; guid is supplied by the caller.
        /// </summary>
        void CreateShippingOrderInfo(string ownerId, string externalReceiptId2,
            string receiptId, decimal lineId, string orderTypeSc, string skuId,
            string returnReasonCode, string returnReasonName, string vendorId, 
            decimal orderQty, LotAttributeEditDTO lot, string loc, string guid);

        /// <summary>
        /// Allocates a quantity on one order line, identified by orderId and a decimal lineId, from
        /// a given location and lot.
        /// </summary>
        void ManualAllocate(string orderId, decimal lineId, string skuId, string loc, 
            decimal allocateQty, LotAttributeEditDTO lot);

        /// <summary>
        /// groupFileds lists field names as strings, so misspelled names are not caught at compile
        /// time; nextVal is also a plain string.
        /// </summary>
        List<PickDetailGroupDTO> SearchPickDetails(string orderId, string loc, string skuId,
            List<string> groupFileds, string nextVal, LotAttributeEditDTO lot, string zoneId);

        /// <summary>
        /// Pick takes the pick ids to act on and a target case id along with the quantity.
        /// </summary>
        void Pick(string orderId, string skuId, List<string> pickIds, decimal pickQty, string toCaseId);

        List<PickDetailGroupDTO> SearchShippingDetails(string orderId, string skuId, string nextVal);

        /// <summary>
        /// Set this flag before the calls it should affect, on the same instance.
        /// </summary>
        void SetIsConvertValue(bool isConvertValue);

        /// <summary>
        /// 批量创建出货订单
        /// </summary>
        /// <param name="orders"></param>
        List<string> BatchCreateShippingOrder(List<ShippingOrderEditDTO> orders);

        /// <summary>
        /// Takes plain SearchParameters and returns the Prilalix-specific DTO.
        /// </summary>
        List<PrilalixVInvLotLocLpnCaseQueryDTO> SearchVInvLotLocLpnCaseCaseQuery(
           SearchParameters searchParam);

        /// <summary>
        /// 原样退换货-上架
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="toLoc"></param>
        /// <param name="qty"></param>
        /// <param name="receiptTypes"></param>
        /// <param name="skuLot"></param>
        /// <param name="options"></param>
        /// <param name="udf"></param>
        /// <returns></returns>
        List<SyncResult> WrjPutawayIn(string ownerid, string skuId, string loc,
            string toLoc, decimal qty, List<string> receiptTypes, LotAttributeEditDTO skuLot,
            InvMoveOptions options = null, UDFSettingDTO udf = null);
    }
}
