/*
 * Cancels the allocation held by one shipping pick detail and rolls its effect back onto the
 * shipping order line and inventory. It first checks that the pick detail still exists, is not
 * loaded and still carries the caller's allocated quantity. It then releases task and wave-pick
 * data, lowers the order line's allocated quantity and deletes or updates the pick detail.
 * Inventory gets a negative allocation transaction, and a line that falls back to New may have its
 * order quantities restored. Validation failures throw, while business failures during the release
 * step return a failed result instead.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Expression;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Attr;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.Cache;
using SCM.WMS7.DTO.Controller.Request;
using SCM.WMS7.DTO.Controller.Response;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EnumEx;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.MessageCenter;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出货出库函式
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        #region 取消分配指定货品批次数量

        /// <summary>
        /// 取消分配指定货品批次数量
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public SyncResult ExecuteCancelAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, shipping_pick_detail item, string userID)
        {
            // Only one result is ever added, and the method returns that single entry.
            List<SyncResult> syncResults = new List<SyncResult>();
            var shipping_order_Service = unity.Resolve<CrudRepository<shipping_order>>();
            var shipping_order_detail_Service = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shipping_pick_detail_Service = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            OutboundCommonMethod outboundCommon = unity.Resolve<OutboundCommonMethod>();
            OutboundFunction outboundFunction = unity.Resolve<OutboundFunction>();
            InvTransRecord invTrans = unity.Resolve<InvTransRecord>();
            IInvLpnDetailService invLpnDetailService = unity.Resolve<IInvLpnDetailService>();
            TaskControlService taskControlService = unity.Resolve<TaskControlService>();
            WavePickTaskService wavePickTaskService = unity.Resolve<WavePickTaskService>();

            // 拣货单如果已经装车了.就不能再取消.

            //判断拣货相关分配量是否存在不一致信息，如果存在则终止并进行提示
            var pickDetail = shipping_pick_detail_Service.GetByID(item.PICK_ID);
            if (pickDetail == null)
            {
                throw new BusinessException(C.R("Outbound_000190"/*分配拣货明细不存在或已删除,点击枢纽页签上的"刷新"按钮查看最新信息*/));
            }

            //如果已经装车了.就不能再取消.
            if (pickDetail.IS_LOAD == "Y")
            {
                throw new BusinessException(string.Format(C.R("Outbound_000188"/*出库单[{0}]已为[执行中] 拣货单[{1}]已装车,不能取消分配.*/), item.SHIPPING_ORDER_ID, item.PICK_ID));
            }

            // Stops when the caller's copy of the allocated quantity differs from the stored row,
            // so a stale item cannot roll back a different amount.
            if (item.ALLOCATED_QTY != pickDetail.ALLOCATED_QTY)
            {
                throw new BusinessException(C.R("Outbound_000189"/*已分配数量不一致,禁止取消*/));
            }

            // The quantity is captured here because the pick detail is zeroed further down, and
            // the inventory reversal still needs the original amount.
            decimal? allocatedQty = pickDetail.ALLOCATED_QTY;
            if (pickDetail.ALLOCATED_QTY == 0)
            {
                throw new BusinessException(C.R("Outbound_000191"/*分配拣货数量为0,无需取消分配.*/));
            }

            // Only a BusinessException from the release steps is turned into a result with IS_OK
            // "N"; nothing has been changed yet at that point, and other exceptions propagate. The
            // wave-pick record is cancelled only when isWholeCancel is false.
            try
            {
                //释放分配上来的容器到工作池中.
                taskControlService.CancelTaskData(pickDetail);
                //销毁波次拣货查询信息.数量为拣货相关数量为0时,销毁.
                if (!isWholeCancel)
                    wavePickTaskService.Cancel(pickDetail);

            }
            catch (BusinessException ex)
            {
                var result = new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.ORDER_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message, ERROR_MSG_CODE = ex.MesssageCode };
                return result;
            }


            CheckIsShipping(item);

            var shipDetail = shipping_order_detail_Service.GetByID(pickDetail.SHIPPING_ORDER_ID, pickDetail.ORDER_LINE_ID);

            // Converts the pick quantity into order-line units using the ratio from
            // GetReplaceRatioQty; for example, 5 allocated with a ratio of 2 gives 10.
            decimal? warehouseConvertQty = pickDetail.ALLOCATED_QTY * pickDetail.GetReplaceRatioQty();

            // With 10 removed, an order line holding 12 drops to 2; one holding 8 would reach -2
            // and is clamped to 0 below.
            shipDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(shipDetail.ALLOCATED_QTY, warehouseConvertQty); ;
            if (shipDetail.ALLOCATED_QTY < 0)
            {
                shipDetail.ALLOCATED_QTY = 0;
            }

            // The line status is recomputed from the already reduced quantity, which is why the
            // modified shipDetail is passed in.
            shipDetail.ORDER_STATUS_SC = outboundCommon.GetShippingOrderDetailStatus(shipDetail.SHIPPING_ORDER_ID,
                shipDetail.LINE_ID, unity, shipDetail);

            // Zeroed only after the order line has been adjusted, because that adjustment reads
            // the old value.
            pickDetail.ALLOCATED_QTY = 0;

            //删除发货拣货明细,并释放原有容器
            if (CommonMethod.GetDecPlus(pickDetail.ALLOCATED_QTY, pickDetail.PICKED_QTY, pickDetail.SHIPPED_QTY) == 0)
            {
                // The row is deleted only when nothing was picked or shipped either, and the LPN
                // detail named by PICK_UDF3 and the SKU then loses its shipping order link.
                shipping_pick_detail_Service.Delete(item.PICK_ID);
                invLpnDetailService.ClearLpnDetailShippOrderId(item.PICK_UDF3, item.SKU_ID, item.SHIPPING_ORDER_ID, unity);
            }
            else
            {
                // Rows with picked or shipped quantity stay, with a recomputed status.
                pickDetail.ORDER_STATUS_SC = outboundCommon.GetShippingPickdetailStatus(item.PICK_ID, unity, pickDetail);
                this.AutoFillModelData(pickDetail);
                shipping_pick_detail_Service.Update(pickDetail);
            }

            // Unless item reports IsUncompleteExceedAllocated, allocation is reversed by posting 0
            // − allocatedQty (for example −5), with volume, weights and unit price taken from the
            // order line.
            if (!item.IsUncompleteExceedAllocated())
            {
                SP_INVENTORY_EXECUTE inventory = new SP_INVENTORY_EXECUTE()
                {
                    P_VOLUME = shipDetail.VOLUME,
                    P_GROSS_WGT = shipDetail.GROSS_WGT,
                    P_NET_WGT = shipDetail.NET_WGT,
                    P_UNIT_PRICE = shipDetail.UNIT_PRICE
                };

                invTrans.ExecuteSpInventory(_unitofWork, item, "shipping_pick_detail", "N", InvOperationType.Allocate, CommonMethod.GetDecReduce(0m, allocatedQty), inventory);
            }

            // Only a trimmed value of "N" for this owner's setting turns the restore off; a
            // missing or empty setting leaves it on.
            var setting = CacheMethod.GetSetting("SYS-10147", shipDetail.OWNER_ID, unity);
            if (shipDetail.ORDER_STATUS_SC == OrderStatus.New)
            {
                var isWholeFilesCancelAssign = true;//默认为true
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                {
                    isWholeFilesCancelAssign = false;
                }
                if (isWholeFilesCancelAssign)
                {
                    // The line's order quantity and the order's total quantity both go back to
                    // their original values.
                    shipDetail.ORDER_QTY = shipDetail.ORIGINAL_QTY;
                    var shipOrder = shipping_order_Service.GetByID(shipDetail.SHIPPING_ORDER_ID);
                    shipOrder.TOTAL_ORDER_QTY = shipOrder.TOTAL_ORIGINAL_QTY;
                }
            }

            // The order line is saved on every path that reaches this point.
            shipping_order_detail_Service.Update(shipDetail);

            syncResults.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.ORDER_LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });

            return syncResults[0];


        }
        #endregion



    }
}
