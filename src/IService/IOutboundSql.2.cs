using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ExecuteSql;
using System;
using System.Collections.Generic;
using System.Text;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 提货单作业
    /// </summary>
    public interface IOutboundSql
    {
        /// <summary>
        /// 提货单分配
        /// </summary>
        /// <param name="shippingOrderDetail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        int AllocateUpdateShippingDetail(shipping_order_detail shippingOrderDetail, decimal allocatedQty, decimal excessQty = 0,bool ischeckqty=true);

        /// <summary>
        /// 提货单批量分配
        /// </summary>
        /// <param name="shippingOrderDetail"></param>
        /// <param name="allocatedQty"></param>
        /// <param name="excessQty"></param>
        /// <returns></returns>
        int MulAllocateUpdateShippingOrder(shipping_order shippingOrderDetail, decimal allocatedQty, decimal excessQty = 0);

        /// <summary>
        /// 更新出库拣货明细
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="allocatedQty"></param>
        /// <param name="pickQty"></param>
        /// <param name="operationDeviceType"></param>        
        /// <returns></returns>
        int PickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal allocatedQty, decimal pickQty, string operationDeviceType);

        /// <summary>
        /// 取消拣货更新拣货单
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="pickQty"></param>
        /// <param name="operationDeviceType"></param>
        /// <returns></returns>
        int CancelPickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal pickQty, string operationDeviceType);

        /// <summary>
        /// 出库单发货
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="shippingQty"></param>
        /// <returns></returns>
        int ShippingUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal shippingQty, string operationDeviceType);
        /// <summary>
        /// 库存转移单分配
        /// </summary>
        /// <param name="inv_transfer_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        int InvTransferAllocateUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal allocatedQty, System.Text.StringBuilder updateDetailSql = null);

        /// <summary>
        /// 库存转移单拣货
        /// </summary>
        /// <param name="inv_transfer_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int InvTransferPickUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal pickQty, System.Text.StringBuilder updateDetailSql = null);
        /// <summary>
        /// 库存移动单分配
        /// </summary>
        /// <param name="inv_move_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        int InvMoveAllocateUpdateInvMoveDetail(inv_move_detail inv_move_detail, decimal allocatedQty, System.Text.StringBuilder updateDetailSql = null);

        /// <summary>
        /// 库存移动单拣货
        /// </summary>
        /// <param name="inv_move_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int InvMovePickUpdateInvMoveDetail(inv_move_detail inv_move_detail, decimal pickQty, System.Text.StringBuilder updateDetailSql = null);

        /// <summary>
        /// 库间移动单分配
        /// </summary>
        /// <param name="inv_otransfer_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <param name="excessQty"></param>
        /// <returns></returns>
        int InvOTransferAllocateUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal allocatedQty, decimal excessQty = 0m, System.Text.StringBuilder updateDetailSql = null);

        /// <summary>
        /// 库间移动单拣货
        /// </summary>
        /// <param name="inv_otransfer_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int InvOTransPickUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal pickQty, System.Text.StringBuilder updateDetailSql = null);

        /// <summary>
        /// 收货作业
        /// </summary>
        /// <param name="receiptStatus"></param>
        /// <param name="receivedQty"></param>
        /// <param name="receivingDate"></param>
        /// <param name="firstReceivingDate"></param>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="updateBy"></param>
        /// <param name="excessQty"></param>
        /// <returns></returns>
        int ReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime receivingDate,DateTime firstReceivingDate ,string receiptId, decimal lineId, string updateBy,
            bool isExcessQtyIncludeRejectedQty,decimal excessQty = 0,bool isRepeatRec = true, bool IsVirtualAddition = false,decimal? rejectedQty = null, System.Text.StringBuilder execStrBuilder = null);
        /// <summary>
        /// 更新上架数量
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <param name="PalletizedQty"></param>
        /// <returns></returns>
        int PalletizedUpdateReceiptDetail(receipt_detail receiptDetail,decimal PalletizedQty);

        /// <summary>
        /// 收货取消
        /// </summary>
        /// <param name="receiptStatus"></param>
        /// <param name="receivedQty"></param>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="updateBy"></param>
        /// <param name="excessQty"></param>
        /// <returns></returns>
        int CancelReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime? receivingDate,  string receiptId, decimal lineId, string updateBy, decimal excessQty = 0);

      
        /// <summary>
        /// 更新上架单明细
        /// </summary>
        /// <param name="ptStatus"></param>
        /// <param name="putawayQty"></param>
        /// <param name="updatedDate"></param>
        /// <param name="updateBy"></param>
        /// <param name="transactionId"></param>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        string PutAwayUpdatePutAwayDetail(int ptStatus, decimal putawayQty, DateTime updatedDate, string updateBy,string transactionId, string receiptId, decimal lineId);
     
        /// <summary>
        /// 确认上架更新上架单明细
        /// </summary>
        /// <param name="ptStatus"></param>
        /// <param name="updatedDate"></param>
        /// <param name="updateBy"></param>
        /// <param name="guid"></param>
        /// <param name="operationDeviceType"></param>
        /// <param name="execStrBuilder"></param>
        /// <returns></returns>
        int ConfirmPutAwayUpdatePutAwayDetail(int ptStatus, DateTime updatedDate, string updateBy,string guid,string operationDeviceType, StringBuilder execStrBuilder = null);

        /// <summary>
        /// 获取当天发货出库明细的提货单的数据
        /// </summary>
        /// <returns></returns>
        List<shipping_detail_history> GetSameDayShipped(DateTime updatedDate);

       
        /// <summary>
        ///  执行sql拼接的提货单发运
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        int UpdateShippingOrderStatus(UpdateShippingOrderStatusParam param);

        /// <summary>
        /// 增值服务分配作业
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        int VasAllocateUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal allocatedQty);

        /// <summary>
        /// 增值服务拣货作业
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int VasPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// 增值服务取消拣货
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int VasCancelPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// 增值服务完工确认
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int VasFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// 增值服务取消完工确认
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        int VasCancelFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// 更新出库拣货明细
        /// </summary>
        /// <param name="shippingPickModel"></param>
        /// <param name="stockuplineId"></param>
        void UpdatePickDetailStockupLineId(shipping_pick_detail shippingPickModel, decimal stockuplineId);

        /// <summary>
        /// 执行估计的sql
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        int ExecuteStringBuild(StringBuilder sb);
    }
}
