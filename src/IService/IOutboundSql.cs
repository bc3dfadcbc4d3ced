using SCM.WMS7.Model.Models;
using System;
using System.Text;
using SCM.WMS7.Service.ExecuteSql;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for writing quantity changes back to order lines as outbound and receipt work moves
    /// forward. Most methods return an int count of affected rows. Several take an optional
    /// StringBuilder; when one is passed, the SQL can be gathered there and run later in one go
    /// through ExecuteStringBuild instead of straight away. The excessQty parameters default to 0,
    /// meaning nothing was allocated or received beyond the ordered amount.
    /// ReceivingUpdateReceiptDetail passes many values positionally, so the order of the arguments
    /// matters at each call site. PutAwayUpdatePutAwayDetail returns a string where the others
    /// return an int.
    /// </summary>
    public interface IOutboundSql
    {
        /// <summary>
        /// 出库明细行出库分配反馈数量
        /// </summary>
        /// <param name="shippingOrderDetail">出库订单明细</param>
        /// <returns>执行结果</returns>
        int AllocateUpdateShippingDetail(shipping_order_detail shippingOrderDetail, decimal allocatedQty, decimal excessQty = 0, bool ischeckqty = true);

        /// <summary>
        /// 更新出库订单可用状态
        /// </summary>
        /// <param name="shippingOrderDetail">出库订单明细</param>
        /// <param name="allocatedQty">分配数量</param>
        /// <param name="excessQty">超分配的数量</param>
        /// <returns>执行结果</returns>
        int MulAllocateUpdateShippingOrder(shipping_order shippingOrderDetail, decimal allocatedQty, decimal excessQty = 0);

        /// <summary>
        /// 更新拣货明细
        /// </summary>
        /// <param name="shippingPickDetail"> 拣货明细</param>
        /// <param name="pickQty">本次拣货数量</param>
        /// <param name="operationDeviceType">操作设备类型</param>
        /// <returns></returns>
        int PickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal allocatedQty, decimal pickQty, string operationDeviceType);

        /// <summary>
        /// 取消拣货时更新拣货明细
        /// </summary>
        /// <param name="shippingPickDetail"> 拣货明细</param>
        /// <param name="pickQty">取消拣货数量</param>
        /// <param name="operationDeviceType">单据类型</param>
        /// <returns></returns>
        int CancelPickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal pickQty, string operationDeviceType);

        /// <summary>
        /// 实际出库更新出库拣货明细数量
        /// </summary>
        /// <param name="shippingPickDetail"> 拣货明细</param>
        /// <param name="shippingQty">本次出库数量</param>
        /// <param name="operationDeviceType">操作设备类型</param>
        /// <returns></returns>
        int ShippingUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal shippingQty, string operationDeviceType);

        /// <summary>
        /// 移库出库分配反馈数量
        /// </summary>
        /// <param name="inv_transfer_detail">移库订单明细</param>
        /// <param name="allocatedQty">分配数量</param>
        /// <returns></returns>
        int InvTransferAllocateUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail,
            decimal allocatedQty, StringBuilder updateDetailSql = null);

        /// <summary>
        /// 移库更新拣货明细
        /// </summary>
        /// <param name="inv_transfer_detail"> 移库拣货明细</param>
        /// <param name="pickQty">本次拣货数量</param>
        /// <returns></returns>
        int InvTransferPickUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail,
            decimal pickQty, StringBuilder updateDetailSql = null);

        /// <summary>
        /// 移位出库分配反馈数量
        /// </summary>
        /// <param name="inv_move_detail">移位订单明细</param>
        /// <param name="allocatedQty">分配数量</param>
        /// <returns></returns>
        int InvMoveAllocateUpdateInvMoveDetail(inv_move_detail inv_move_detail,
            decimal allocatedQty, StringBuilder updateDetailSql = null);

        /// <summary>
        /// 移位更新拣货单
        /// </summary>
        /// <param name="inv_move_detail">移位拣货明细</param>
        /// <param name="pickQty">本次拣货数量</param>
        /// <returns></returns>
        int InvMovePickUpdateInvMoveDetail(inv_move_detail inv_move_detail,
            decimal pickQty, StringBuilder updateDetailSql = null);

        /// <summary>
        /// 工单出库分配反馈数量
        /// </summary>
        /// <param name="inv_otransfer_detail">工单订单明细</param>
        /// <param name="allocatedQty">分配数量</param>
        /// <returns></returns>
        int InvOTransferAllocateUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail,
            decimal allocatedQty, decimal excessQty = 0, StringBuilder updateDetailSql = null);

        /// <summary>
        /// 工单更新拣货单
        /// </summary>
        /// <param name="inv_otransfer_detail">工单拣货明细</param>
        /// <param name="pickQty">本次拣货数量</param>
        /// <returns></returns>
        int InvOTransPickUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal pickQty,
            StringBuilder updateDetailSql = null);
        /// <summary>
        /// 入库收货更新明细
        /// </summary>
        /// <param name="excessQty"></param>
        /// <returns></returns>
        int ReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime receivingDate, DateTime firstReceivingDate, string receiptId, decimal lineId, string updateBy, bool isExcessQtyIncludeRejectedQty, decimal excessQty = 0, bool isRepeatRec = true,bool IsVirtualAddition = false, decimal? rejectedQty = null , StringBuilder execStrBuilder = null);

        /// <summary>
        /// 入库组托更新明细
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <param name="PalletizedQty"></param>
        /// <returns></returns>
        int PalletizedUpdateReceiptDetail(receipt_detail receiptDetail, decimal PalletizedQty);

        /// <summary>
        /// 取消收货更新入库收货更新明细
        /// </summary>
        /// <param name="receiptStatus"></param>
        /// <param name="receivedQty"></param>
        /// <param name="receivingDate"></param>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="updateBy"></param>
        /// <returns></returns>
        int CancelReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime? receivingDate, string receiptId, decimal lineId, string updateBy,decimal excessQty = 0);

        /// <summary>
        /// 上架分配更新上架明细表
        /// </summary>
        /// <param name="ptStatus">上架状态</param>
        /// <param name="putawayQty">上架数量</param>
        /// <param name="updatedDate">更新时间</param>
        /// <param name="updateBy">更新人</param>
        /// <param name="transactionId">交易记录Id</param>
        /// <param name="receiptId">入库单Id</param>
        /// <param name="lineId">入库明细ID</param>
        /// <returns></returns>
        string PutAwayUpdatePutAwayDetail(int ptStatus, decimal putawayQty, DateTime updatedDate, string updateBy, string transactionId, string receiptId, decimal lineId);

        /// <summary>
        /// 确认上架执行本机
        /// </summary>
        /// <param name="execStrBuilder"></param>
        /// <param name="ptStatus"></param>
        /// <param name="updatedDate"></param>
        /// <param name="updateBy"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        int ConfirmPutAwayUpdatePutAwayDetail(int ptStatus, DateTime updatedDate, string updateBy, string guid, string operationDeviceType,StringBuilder execStrBuilder = null);

        /// <summary>
        /// 获取当天发货的出库单
        /// </summary>
        /// <param name="updatedDate"></param>
        /// <returns></returns>
        List<shipping_detail_history> GetSameDayShipped(DateTime updatedDate);

        /// <summary>
        /// 更新出库订单状态
        /// </summary>
        /// <param name="param">更新状态参数Model(SCM.WMS7.Service.ExecuteSql.UpdateShippingOrderStatusParam)</param>
        /// <returns></returns>
        int UpdateShippingOrderStatus(UpdateShippingOrderStatusParam param);

        /// <summary>
        /// VAS分配反馈数量
        /// </summary>
        /// <param name="vas_order_detail">VAS加工明细</param>
        /// <param name="allocatedQty">分配数量</param>
        /// <returns></returns>
        int VasAllocateUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal allocatedQty);

        /// <summary>
        /// VAS分配反馈数量
        /// </summary>
        /// <param name="vas_order_detail">VAS加工明细</param>
        /// <param name="pickQty">拣货数量</param>
        /// <returns></returns>
        int VasPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// VAS加工取消拣货反馈数量
        /// </summary>
        /// <param name="vas_order_detail">VAS加工明细</param>
        /// <param name="pickQty">拣货数量</param>
        /// <returns></returns>
        int VasCancelPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// VAS加工完成反馈数量
        /// </summary>
        /// <param name="vas_order_detail">VAS加工明细</param>
        /// <param name="pickQty">加工数量</param>
        /// <returns></returns>
        int VasFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// VAS取消加工完成反馈数量
        /// </summary>
        /// <param name="vas_order_detail">VAS加工明细</param>
        /// <param name="pickQty">加工数量</param>
        /// <returns></returns>
        int VasCancelFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty);

        /// <summary>
        /// 更新拣货单替换单对应拣货记录
        /// </summary>
        /// <param name="shippingPickModel">出库拣货明细</param>
        /// <param name="stockuplineId">替换单明细行</param>
        void UpdatePickDetailStockupLineId(shipping_pick_detail shippingPickModel, decimal stockuplineId);

        /// <summary>
        /// 执行字符串
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        int ExecuteStringBuild(StringBuilder sb);

    }   
}
