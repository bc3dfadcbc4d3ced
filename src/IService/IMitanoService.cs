using Quantum.FrameWorkCore.BaseClass;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Mitano;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    public interface IMitanoService
    {
        /// <summary>
        /// 获取过期时间
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="venderId"></param>
        /// <param name="productionDate"></param>
        /// <returns></returns>
        DateTime? GetExpiredDate(string skuId, string venderId, DateTime productionDate);

        ApiResult ReceivingCheckVersion(string skuId, string ownerId, string version);

        /// <summary>
        /// 无码收货
        /// </summary>
        /// <param name="receiptId">收货单主键</param>
        /// <param name="lineId">收货明细主键</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="lpnId">收货箱号</param>
        /// <param name="packId">包装单位</param>
        /// <param name="uomId">使用单位</param>
        /// <param name="skuLot">批属性</param>
        void NoCodeReceiving(string receiptId, decimal lineId, decimal receivedQty, string lpnId, string packId,
             string uomId,LotAttributeDTO skuLot);

        /// <summary>
        /// 有码收货
        /// </summary>
        /// <param name="receiptId">收货单主键</param>
        /// <param name="lineId">收货明细主键</param>
        /// <param name="skuId">商品主键</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="lpnId">收货箱号</param>
        /// <param name="loc">上架库位</param>
        /// <param name="skuLot">批属性</param>
        void CodeReceiving(string receiptId, decimal lineId, string skuId, decimal receivedQty, string lpnId,  string loc, LotAttributeDTO skuLot);

        /// <summary>
        /// 获取波次明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="fromLpnId"></param>
        /// <param name="skuId">一条sku码</param>
        /// <returns></returns>
        List<Object> GetWaveDetailInfo(string waveId, string fromLpnId,string skuId);

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="waveId">波次主键id</param>
        /// <param name="fromLpnId">源箱号</param>
        ///  <param name="skuId">产品码</param>
        /// <param name="pickQty">拣货数量</param>
        /// <param name="toLpnId">目标箱号</param>
        /// <param name="distributionMode">配货方式</param>
        /// <param name="customerId">客户主键id</param>
        /// <param name="shippingOrderId">出库单主键id</param>
        void WavePick(string waveId, string fromLpnId, string skuId, string toLpnId, decimal pickQty, string distributionMode, string customerId, string shippingOrderId);

        /// <summary>
        /// 查询复合要求的拣货任务
        /// </summary>
        /// <param name="waveId">waveId</param>
        /// <param name="skuId">产品码</param>
        /// <returns></returns>
        List<Object> GetWavePieckedInfo(string waveId, string skuId);

        /// <summary>
        /// 取消发货检查
        /// </summary>
        /// <param name="shippingId">出库通知书Id</param>
        /// <returns></returns>
        string CancelDeliveryCheck(string shippingId);

        /// <summary>
        /// 从AMS获取路由
        /// </summary>
        /// <param name="lpn">容器号</param>
        string GetTargetLocation(string lpn);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 通知AMS生成小车调度任务
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        void AllocateDeviceTask(string shippingOrderId);
#endif
        /// <summary>
        /// 推送预约单到AMS
        /// </summary>
        /// <param name="waveIds">出库单号</param>
        List<SyncResult> PushAppointmentToAMS(List<string> waveIds);
        /// <summary>
        /// 自动收货
        /// </summary>
        /// <param name="ReceiptId">采购单主键</param>  
        /// <param name="LineId">单据行号</param>
        /// <param name="ExternalLineId">外部行号</param>
        /// <param name="ReceivedQty">实收数量</param>        
        /// <param name="LpnId">箱号 </param>        
        /// <param name="SkuLot">批属性02</param>
        /// <param name="CartonNumber">托盘号</param>
        ///  <param name="ProductDate">生产日期</param>
        /// <param name="Weight">重量</param>
        /// <param name="InNo">车辆信息</param>
        /// <param name="PackId">包装id</param>
        /// <param name="UomId">单位id</param>
        /// <param name="UDF1"></param>
        /// <param name="UDF2"></param>
        /// <param name="UDF3"></param>
        /// <param name="UDF4"></param>
        /// <param name="UDF5"></param>
        /// <param name="UDF6"></param>
        /// <param name="UDF7"></param>
        /// <param name="UDF8"></param>
        /// <param name="UDF9"></param>
        /// <param name="UDF10"></param>
        string AutoReceiving(string ReceiptId, decimal LineId,
            decimal ExternalLineId, decimal ReceivedQty, decimal packqty, string LpnId, string SkuLot, List<string> CartonNumber, DateTime ProductDate,
            decimal Weight, string InNo, string PackId, string UomId,
        string UDF1, string UDF2, string UDF3, string UDF4, string UDF5, string UDF6, string UDF7, string UDF8, string UDF9, string UDF10, string IsStrangeShape, LotAttributeDTO lotAttr=null);

        /// <summary>
        /// 获取拣货箱械
        /// </summary>     
        /// <returns></returns>
        List<SysCodeDetailQueryDTO> GetSysCodeDetail(string sysCodeType);

        List<PackEditDTO> GetPackListBySkuAndOwnerId(string skuId, string ownerId);

        ApiResult CheckPushOrderCount(string receiptId, string skuId, decimal lineId, decimal receivedQty);
#if CANNOT_COMPILE // nobody implements or calls it
        string PushOrderToWcs(string receiptId, decimal lineId, decimal receivedQty, string pushDataJsonStr);
#endif

        /// <summary>
        /// 上架到一楼
        /// </summary>
        /// <param name="LpnId"></param>
        /// <param name="module"></param>
        /// <param name="taskType"></param>
        /// <param name="srcLocation"></param>
        /// <param name="whgid"></param>
        /// <returns></returns>
        object PutWay(string LpnId, int module, string taskType, string srcLocation, string whgid);

        /// <summary>
        /// AMS盘点授权调用接口
        /// </summary>
        /// <param name="invCountId">盘点单id</param>
        /// <param name="invCountTaskId">盘点任务id</param>
        /// <param name="loc">库位</param>
        void InvCountGrant(string invCountId, string invCountTaskId, string loc);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取包装明细
        /// </summary>
        /// <param name="PackId"></param>
        /// <returns></returns>
        List<PackDetailQueryDTO> GetPackDetailList(string PackId);
#endif

        void WCSCancelPutaway(string lpnId, string exceptionType, string taskId);

        void CheckOrderDetailFactory(string shippingOrderId,string lotAttr01,string udf4);

        void DetailAllocate(List<detail> detail);

#if CANNOT_COMPILE // nobody implements or calls it
        void CancelAllocateCheck(string orderId, string pickId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        void DeleteDeviceTaskDetail(string orderId, string detailId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// WMS取消收货任务(名称不能改，WCS调用)
        /// </summary>
        /// <param name="receiptId"></param>
        void CancelReceiving(string receiptId, List<string> receiptHistoryGuids);
#endif

        List<MitanoReceiptDetailHistoryQueryDTO> GetReceivingHistorys(string exId, string lpnId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 冻结货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        void InvHold(string receiptId, string lpnId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        void WaveMergePick(string waveId, string lpnId, string skuId);
#endif
    }
}
