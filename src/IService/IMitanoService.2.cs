using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Mitano;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{

    /// <summary>
    /// Service for one client's automated device workflows. It covers receiving with a barcode,
    /// without one, and automatically. It also covers wave picking and merged picking, pushing
    /// waves to AMS and receipt lines to WCS, recommending a putaway location, granting stock
    /// counts, and cancelling allocation, device tasks, receiving and WCS putaway. GetExpiredDate
    /// returns DateTime?, so callers must handle the case where no expiry date comes back.
    /// AutoReceiving takes the lot twice: as the SkuLot string and as an optional LotAttributeDTO
    /// that defaults to null. A caller that omits the last argument therefore passes only the
    /// string form. Receipt lines are identified by receipt id plus a decimal line id throughout.
    /// </summary>
    public interface IMitanoService
    {
        /// <summary>
        /// 获取失效日期
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="venderId"></param>
        /// <param name="productionDate"></param>
        /// <returns></returns>
        DateTime? GetExpiredDate(string skuId, string venderId, DateTime productionDate);


        /// <summary>
        /// 收货效验版本接口
        /// </summary>
        /// <returns></returns>
        Quantum.FrameWorkCore.BaseClass.ApiResult ReceivingCheckVersion(string skuId, string ownerId, string version);
        /// <summary>
        /// 无条码收货接口
        /// </summary>
        void NoCodeReceiving(string receiptId, decimal lineId, decimal receivedQty, string lpnId, string packId, string uomId, LotAttributeDTO skuLot);
        /// <summary>
        /// 有条码收货接口
        /// </summary>
        void CodeReceiving(string receiptId, decimal lineId, string skuId, decimal receivedQty, string lpnId, string loc, LotAttributeDTO skuLot);

        /// <summary>
        /// 获取波次拣货配置信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="fromLpnId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        List<Object> GetWaveDetailInfo(string waveId, String fromLpnId, string skuId);

        /// <summary>
        /// 波次拣货
        /// </summary>
        void WavePick(string waveId, string fromLpnId, string skuId, string toLpnId, decimal pickQty, string distributionMode, string customerId, string shippingOrderId);

        /// <summary>
        /// 获取波次已拣货详情信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        List<Object> GetWavePieckedInfo(string waveId, string skuId);

        /// <summary>
        /// 取消发货单检核接口
        /// </summary>
        /// <param name="shippingId"></param>
        /// <returns></returns>
        string CancelDeliveryCheck(string shippingId);

        /// <summary>
        /// 获取库内目的地
        /// </summary>
        /// <param name="lpn"></param>
        string GetTargetLocation(string lpn);




        /// <summary>
        /// 订单创建后自动配货接口
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void AllocateDeviceTask(string shippingOrderId);

        /// <summary>
        /// 波次下发接口
        /// </summary>
        /// <param name="waveIds"></param>
        List<SyncResult> PushAppointmentToAMS(List<string> waveIds);

        #region  自动收货
        /// <summary>
        /// 自动收货
        /// </summary>
        /// <param name="ReceiptId"></param>
        /// <param name="LineId"></param>
        /// <param name="ReceivedQty"></param>
        /// <param name="LpnId"></param>
        /// <param name="SkuLot"></param>
        /// <param name="CartonNumber"></param>
        /// <param name="ProductDate"></param>
        /// <param name="Weight"></param>
        /// <param name="InNo"></param>
        /// <returns></returns>
        string AutoReceiving(String ReceiptId, Decimal LineId, Decimal ExternalLineId, Decimal ReceivedQty, decimal packqty, String LpnId, String SkuLot, List<String> CartonNumber, DateTime ProductDate, Decimal Weight, String InNo, string PackId, string UomId, string UDF1, string UDF2, string UDF3, string UDF4, string UDF5, string UDF6, string UDF7, string UDF8, string UDF9, string UDF10, string IsStrangeShape, LotAttributeDTO lotAttr = null);
        #endregion

        /// <summary>
        /// 获取系统代码详情
        /// </summary>
        /// <param name="sysCodeType"></param>
        /// <returns></returns>
        List<SysCodeDetailQueryDTO> GetSysCodeDetail(string sysCodeType);

        /// <summary>
        /// 根据skuid和ownerid查询包装集
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        List<PackEditDTO> GetPackListBySkuAndOwnerId(string skuId, string ownerId);

        /// <summary>
        /// 发货单推送wcs前校验下发数量
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="lineId"></param>
        /// <param name="receivedQty"></param>
        /// <returns></returns>
        Quantum.FrameWorkCore.BaseClass.ApiResult CheckPushOrderCount(string receiptId, string skuId, decimal lineId, decimal receivedQty);


        /// <summary>
        /// Pushes one receipt line and its received quantity to WCS, with the payload already
        /// serialised as a JSON string. CheckPushOrderCount is described as the quantity check
        /// before this push. It takes the same receipt id, line id and received quantity, plus the
        /// SKU.
        /// </summary>
        string PushOrderToWcs(string receiptId, decimal lineId, decimal receivedQty, string pushDataJsonStr);

        /// <summary>
        /// 推荐库位(上架策略)
        /// </summary>
        /// <param name="LpnId"></param>
        object PutWay(String LpnId, int module, string taskType, string srcLocation, string whgid);

        /// <summary>
        /// 授权最新的盘点任务
        /// </summary>
        /// <param name="invCountId">盘点计划单</param>
        /// <param name="invCountTaskId">如果invCountId不存在，则取task中最新的盘点任务</param>
        /// <param name="loc">如果invCountTaskId不存在，则根据loc查询库位需要盘点的盘点任务单</param>
        void InvCountGrant(string invCountId, string invCountTaskId, string loc);

        /// <summary>
        /// 根据包装集获取包装明细
        /// </summary>
        /// <param name="PackId"></param>
        /// <returns></returns>
        List<PackDetailQueryDTO> GetPackDetailList(string PackId);

        /// <summary>
        /// WCS上架异常取消
        /// </summary>
        void WCSCancelPutaway(String lpnId, string exceptionType, string taskId);

        #region 客户定制逻辑

        /// <summary>
        /// 保存出货单明细（替代出货单明细保存的save方法，检查明细）
        /// </summary>
        /// <param name="shippingOrderId">出货单Id</param>
        void CheckOrderDetailFactory(string shippingOrderId, string lotAttr01, string udf4);


        /// <summary>
        /// 下发配货
        /// </summary>
        /// <param name="detail"></param>
        void DetailAllocate(List<detail> detail);

        #endregion



        /// <summary>
        /// 取消配货等待中的任务
        /// </summary>
        /// <param name="orderId"></param>
        void CancelAllocateCheck(string orderId, string pickId);

        /// <summary>
        /// 取消WCS还未下发波次的任务
        /// </summary>
        /// <param name="orderId"></param>
        void DeleteDeviceTaskDetail(string orderId, string detailId);


        /// <summary>
        /// 取消收货
        /// </summary>
        void CancelReceiving(string receiptId, List<string> receiptHistoryGuids);
        /// <summary>
        /// Lists receiving history rows looked up by exId and lpnId. CancelReceiving above names
        /// what to undo by receipt history guids, not by line id, so cancellation works per history
        /// record.
        /// </summary>
        List<MitanoReceiptDetailHistoryQueryDTO> GetReceivingHistorys(string exId, string lpnId);

        /// <summary>
        /// 库存管理锁定
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        void InvHold(string receiptId, string lpnId);

        /// <summary>
        /// 出货单合并拣货/合并搬运
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        void WaveMergePick(string waveId, string lpnId, string skuId);
    }
}
