using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Prilalix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Service for one customer's receiving, putaway, moves and picking. Several members take a
    /// LotAttributeEditDTO to pick out the stock lot.
    /// </summary>
    public interface IPrilalixService
    {
        /// <summary>
        /// 根据sku收获
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <param name="receivedQty"></param>
        /// <param name="userIds"></param>
        void ReceivingBySku(string receiptId, decimal lineId, string skuId, LotAttributeEditDTO lot, decimal receivedQty, List<string> userIds);

        /// <summary>
        /// 拒收
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="damageReasonSc"></param>
        /// <param name="receivedQty"></param>
        void RejectReceiving(string receiptId, decimal lineId, string damageReasonSc, decimal receivedQty);

        /// <summary>
        /// 批量拒收
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="damageReasonSc"></param>
        void BatchRejectReceiving(string receiptId, string damageReasonSc);

        /// <summary>
        /// 货位间全部移动
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="toLoc"></param>
        /// <param name="moveQty"></param>
        /// <param name="ownerIds"></param>
        /// <param name="lot"></param>
        void WholeLocMove(string skuId, string loc, string toLoc, decimal moveQty, List<string> ownerIds, LotAttributeEditDTO lot);

        /// <summary>
        /// 上架抽检查询
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        object PutawaySamplingSearch(string receiptId);

        /// <summary>
        /// 更新上架抽检状态
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="samplingResult"></param>
        void PutawaySampling(string receiptId, string samplingResult);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取上架任务
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <param name="putawayQty"></param>
        /// <param name="logId"></param>
        /// <returns></returns>
        object PutawayTask(string receiptId, string skuId, LotAttributeEditDTO lot, decimal putawayQty, string logId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 确认上架
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <param name="putawayQty"></param>
        /// <param name="loc"></param>
        void PutawayConfirm(string receiptId, string skuId, LotAttributeEditDTO lot, decimal putawayQty, string loc);
#endif

        /// <summary>
        /// 退单订单信息查询
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        object GetReturnOrderInfo(string skuId, LotAttributeEditDTO lot, string loc);

        /// <summary>
        /// 生成销售单
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="orderTypeSc"></param>
        /// <param name="skuId"></param>
        /// <param name="vendorId"></param>
        /// <param name="orderQty"></param>
        /// <param name="lot"></param>
        void CreateShippingOrderInfo(string ownerId,
            string externalReceiptId2,
            string receiptId,
            decimal lineId,
            string orderTypeSc,
            string skuId,
            string returnReasonCode,
            string returnReasonName,
            string vendorId,
            decimal orderQty,
            LotAttributeEditDTO lot,
            string loc,
            string guid);

        /// <summary>
        /// 手动创建出库订单
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="allocateQty"></param>
        /// <param name="lot"></param>
        void ManualAllocate(string orderId, decimal lineId, string skuId, string loc, decimal allocateQty, LotAttributeEditDTO lot);

        /// <summary>
        /// 分页天眼拣货数据
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="groupFileds"></param>
        /// <param name="nextVal"></param>
        /// <returns></returns>
        List<PickDetailGroupDTO> SearchPickDetails(string orderId, string loc, string skuId, List<string> groupFileds, string nextVal, LotAttributeEditDTO lot, string zoneId);

        /// <summary>
        /// 拣货到箱
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="pickIds"></param>
        /// <param name="pickQty"></param>
        /// <param name="toCaseId"></param>
        void Pick(string orderId, string skuId, List<string> pickIds, decimal pickQty, string toCaseId);

        /// <summary>
        /// 分页查询天眼分拣数据
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="nextVal"></param>
        /// <returns></returns>
        List<PickDetailGroupDTO> SearchShippingDetails(string orderId, string skuId, string nextVal);

        /// <summary>
        /// 是否转换值
        /// </summary>
        /// <param name="isConvertValue"></param>
        void SetIsConvertValue(bool isConvertValue);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates shipping orders in bulk and returns a list of strings.
        /// </summary>
        List<string> BatchCreateShippingOrder(List<ShippingOrderEditDTO> orders);
#endif

        /// <summary>
        /// 获取库存信息
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        List<PrilalixVInvLotLocLpnCaseQueryDTO> SearchVInvLotLocLpnCaseCaseQuery(SearchParameters searchParam);

        /// <summary>
        /// 天眼上架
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
        List<SyncResult> WrjPutawayIn(string ownerid, string skuId, string loc, string toLoc, decimal qty, List<string> receiptTypes, LotAttributeEditDTO skuLot, InvMoveOptions options = null, UDFSettingDTO udf = null);
    }
}
