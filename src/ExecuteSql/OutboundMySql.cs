/*
 * Builds MySQL UPDATE statements that move quantities between the allocated, picked, shipped,
 * received, palletized, put-away and value-added columns of warehouse order lines, plus one query
 * for shipping history on a given day. Most statements carry a WHERE guard on the stored
 * quantities, so a row only changes while the move still fits; when the guard fails, no row
 * matches and nothing is written. Most methods run their text at once through the shared _crud
 * repository. Those with a StringBuilder parameter can instead append the statement, and the
 * caller later sends the whole batch through ExecuteStringBuild.
 */
using System;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using Dapper;
using System.Collections.Generic;
using SCM.WMS7.Model.Outbound;
using SCM.WMS7.Model.Receipt;
using System.Text;
using SCM.WMS7.Model.PutAway;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.ConvertValue;

namespace SCM.WMS7.Service.ExecuteSql
{
    public class OutboundMySql : IOutboundSql
    {
        /// <summary>
        /// Single repository through which every direct execution and the one query run; it is set
        /// once in the constructor and never replaced.
        /// </summary>
        CrudRepositoryBase _crud;
        public OutboundMySql(CrudRepositoryBase crud)
        {
            _crud = crud;
        }
        public int AllocateUpdateShippingDetail(shipping_order_detail shippingOrderDetail, decimal allocatedQty, decimal excessQty = 0, bool ischeckqty = true)
        {
            // Sets ORDER_QTY from the entity and adds allocatedQty to ALLOCATED_QTY. With
            // ischeckqty, the row only matches if the entity's ORDER_QTY plus excessQty still
            // covers every allocated, picked and shipped unit, new ones included. For example,
            // order 10, excess 2, allocated 3, picked 4, shipped 0 and allocating 5 gives 12 >=
            // 12, which passes; allocating 6 updates nothing. With ischeckqty false, any matching
            // line is updated.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE SHIPPING_ORDER_DETAIL SET ORDER_STATUS_SC='{0}',ALLOCATED_QTY=ALLOCATED_QTY+{1},ORDER_QTY={2}  where SHIPPING_ORDER_ID='{3}' AND LINE_ID='{4}' {5}"
                , shippingOrderDetail.ORDER_STATUS_SC,allocatedQty,shippingOrderDetail.ORDER_QTY, StringUtil.ReplaceSQLInject(shippingOrderDetail.SHIPPING_ORDER_ID),shippingOrderDetail.LINE_ID, ischeckqty ? $"AND {shippingOrderDetail.ORDER_QTY}+{excessQty} >=ALLOCATED_QTY+PICKED_QTY+SHIPPED_QTY+{allocatedQty} " : ""));
        }
        public int MulAllocateUpdateShippingOrder(shipping_order shippingorder, decimal allocatedQty, decimal excessQty = 0)
        {
            // MySQL applies single-table UPDATE assignments left to right, so the CASE sees the
            // already increased TOTAL_ALLOCATED_QTY. It raises TOTAL_ORDER_QTY when allocation now
            // exceeds it. For example, order 10, allocated 8, adding 4 gives allocated 12 and
            // order 12. There is no quantity guard, so every row with that id is updated.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE SHIPPING_ORDER SET ORDER_STATUS_SC='{0}',TOTAL_ALLOCATED_QTY=TOTAL_ALLOCATED_QTY+{1},TOTAL_ORDER_QTY=(CASE WHEN TOTAL_ALLOCATED_QTY > TOTAL_ORDER_QTY THEN TOTAL_ALLOCATED_QTY ELSE TOTAL_ORDER_QTY END) WHERE SHIPPING_ORDER_ID='{2}' ",
shippingorder.ORDER_STATUS_SC, allocatedQty, StringUtil.ReplaceSQLInject(shippingorder.SHIPPING_ORDER_ID), excessQty));
        }
        public int PickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal allocatedQty,decimal pickQty,string operationDeviceType)
        {
            // Moves allocatedQty out of ALLOCATED_QTY and adds pickQty to PICKED_QTY, recording
            // who picked, when, the target LPN, case, location and device. Values follow the
            // placeholder order @p0 to @p10, with allocatedQty passed twice for the SET and the
            // guard. PICKED_DATE must have a value, or .Value throws before any SQL is sent.
            return _crud.ExecuteSqlCommand("UPDATE SHIPPING_PICK_DETAIL SET ORDER_STATUS_SC=@p0,ALLOCATED_QTY=ALLOCATED_QTY-@p1,PICKED_QTY=PICKED_QTY+@p2,PICKED_DATE=@p3,PICKED_BY=@p4,TO_LPN_ID=@p5,TO_CASE_ID=@p6,TO_LOC=@p7,OPERATION_DEVICE_TYPE=@p8  where PICK_ID=@p9 AND ALLOCATED_QTY>=@p10 "
                    , shippingPickDetail.ORDER_STATUS_SC, allocatedQty, pickQty, shippingPickDetail.PICKED_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss"), shippingPickDetail.PICKED_BY, shippingPickDetail.TO_LPN_ID, shippingPickDetail.TO_CASE_ID, shippingPickDetail.TO_LOC,operationDeviceType,shippingPickDetail.PICK_ID,allocatedQty);
        }

        /// <summary>
        /// 非拣货确认，但是又修改STOCKUP_LINE_ID，以知道是由哪一条备货生成
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="stockuplineId"></param>
        public void UpdatePickDetailStockupLineId(shipping_pick_detail shippingPickDetail,decimal stockuplineId)
        {
            // Returns nothing, so the caller cannot tell whether a row with that PICK_ID existed.
            this._crud.ExecuteSqlCommand(string.Format("UPDATE SHIPPING_PICK_DETAIL SET STOCKUP_LINE_ID={0} WHERE PICK_ID='{1}'", stockuplineId, StringUtil.ReplaceSQLInject(shippingPickDetail.PICK_ID)));
        }


        public int CancelPickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal pickQty, string operationDeviceType)
        {
            // Reverses a pick by moving pickQty from PICKED_QTY back to ALLOCATED_QTY and clearing
            // both sets of picked-by and picked-date columns. The guard reads the stored
            // PICKED_QTY, so cancelling 5 when 3 are picked changes nothing.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE SHIPPING_PICK_DETAIL SET ORDER_STATUS_SC='{0}',ALLOCATED_QTY=ALLOCATED_QTY+{1},PICKED_QTY=PICKED_QTY-{1},PICKED_DATE=null,PICKED_BY=null,D_PICKED_DATE=null,D_PICKED_BY=null,OPERATION_DEVICE_TYPE='{3}'  where PICK_ID='{2}' AND PICKED_QTY-{1}>=0 "
                , shippingPickDetail.ORDER_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(shippingPickDetail.PICK_ID),StringUtil.ReplaceSQLInject(operationDeviceType)));
        }

        public int ShippingUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal shippingQty, string operationDeviceType)
        {
            // Moves shippingQty from PICKED_QTY to SHIPPED_QTY and stamps the shipper and ship
            // time. It only matches while at least shippingQty is still picked. SHIPPED_DATE must
            // have a value, or .Value throws.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE SHIPPING_PICK_DETAIL SET ORDER_STATUS_SC='{0}',PICKED_QTY=PICKED_QTY-{1},SHIPPED_QTY=SHIPPED_QTY+{1}, SHIPPED_BY='{2}',SHIPPED_DATE='{3}',OPERATION_DEVICE_TYPE='{5}'  where PICK_ID='{4}' AND PICKED_QTY >= {1} "
                , shippingPickDetail.ORDER_STATUS_SC, shippingQty, StringUtil.ReplaceSQLInject(shippingPickDetail.SHIPPED_BY), shippingPickDetail.SHIPPED_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss"), StringUtil.ReplaceSQLInject(shippingPickDetail.PICK_ID), StringUtil.ReplaceSQLInject(operationDeviceType)));
        }

        public int InvTransferAllocateUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal allocatedQty, StringBuilder updateDetailSql = null)
        {
            // Adds allocatedQty to TRANSFER_ALLOCATED_QTY only while TRANSFER_QTY still covers the
            // new total. For example, transfer 10 with 7 allocated accepts 3 but not 4.
            var sql = string.Format("UPDATE INV_TRANSFER_DETAIL SET TRANSFER_STATUS_SC='{0}',TRANSFER_ALLOCATED_QTY=TRANSFER_ALLOCATED_QTY+{1} where TRANSFER_ID='{2}' AND LINE_ID='{3}' AND TRANSFER_QTY >=TRANSFER_ALLOCATED_QTY + {1} "
                , inv_transfer_detail.TRANSFER_STATUS_SC, allocatedQty, StringUtil.ReplaceSQLInject(inv_transfer_detail.TRANSFER_ID), inv_transfer_detail.LINE_ID);

            return ProcessSql(sql, updateDetailSql);
        }

        public int InvTransferPickUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal pickQty, StringBuilder updateDetailSql = null)
        {
            var sql = string.Format("UPDATE INV_TRANSFER_DETAIL SET TRANSFER_STATUS_SC='{0}',TRANSFER_ALLOCATED_QTY=TRANSFER_ALLOCATED_QTY- {1},TRANSFER_CONFIRM_QTY=TRANSFER_CONFIRM_QTY+{1} where TRANSFER_ID='{2}' AND LINE_ID='{3}' AND TRANSFER_ALLOCATED_QTY >= {1} "
    , inv_transfer_detail.TRANSFER_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(inv_transfer_detail.TRANSFER_ID), inv_transfer_detail.LINE_ID);
            // Logs the full statement text before it is run or queued.
            LogEx.LogInfo("输出SQL：" + sql);
            return ProcessSql(sql, updateDetailSql);
        }

        public int InvMoveAllocateUpdateInvMoveDetail(inv_move_detail inv_move_detail, decimal allocatedQty, StringBuilder updateDetailSql = null)
        {
            var sql = string.Format("UPDATE INV_MOVE_DETAIL SET MOVE_STATUS_SC='{0}',MOVE_ALLOCATED_QTY=MOVE_ALLOCATED_QTY+{1} where MOVE_ID='{2}' AND LINE_ID='{3}' AND MOVE_QTY >=MOVE_ALLOCATED_QTY + {1} "
                , inv_move_detail.MOVE_STATUS_SC, allocatedQty, StringUtil.ReplaceSQLInject(inv_move_detail.MOVE_ID), inv_move_detail.LINE_ID);

            return ProcessSql(sql, updateDetailSql);
        }

        /// <summary>
        /// Runs the statement now when no builder is given. Otherwise it appends the statement and
        /// returns 1, which only means the text was queued, not that any row matched.
        /// </summary>
        private int ProcessSql(string sql, StringBuilder updateDetailSql = null)
        {
            if (updateDetailSql != null)
            {
                // The trailing semicolon separates queued statements so the builder can later be
                // sent as one multi-statement command through ExecuteStringBuild.
                updateDetailSql.AppendFormat("{0};", sql);
                return 1;
            }
            else
            {
                return _crud.ExecuteSqlCommand(sql);
            }
        }

        public int InvMovePickUpdateInvMoveDetail(inv_move_detail inv_move_detail, decimal pickQty, StringBuilder updateDetailSql = null)
        {
            // Moves pickQty from MOVE_ALLOCATED_QTY to MOVE_CONFIRM_QTY. It only matches while at
            // least pickQty is still allocated.
            var sql = string.Format("UPDATE INV_MOVE_DETAIL SET MOVE_STATUS_SC='{0}',MOVE_ALLOCATED_QTY=MOVE_ALLOCATED_QTY-{1},MOVE_CONFIRM_QTY=MOVE_CONFIRM_QTY+{1} where MOVE_ID='{2}' AND LINE_ID='{3}' AND MOVE_ALLOCATED_QTY >= {1} "
    , inv_move_detail.MOVE_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(inv_move_detail.MOVE_ID), inv_move_detail.LINE_ID);
            return ProcessSql(sql, updateDetailSql);
        }


        public int InvOTransferAllocateUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal allocatedQty, decimal excessQty = 0, StringBuilder updateDetailSql = null)
        {
            // Overwrites OTRANSFER_QTY and TO_OTRANSFER_QTY with the entity's values while adding
            // allocatedQty. The guard checks the stored OTRANSFER_ALLOCATED_QTY before the
            // addition, so it only excludes rows already below zero.
            var sql = string.Format("UPDATE INV_OTRANSFER_DETAIL SET OTRANSFER_STATUS_SC='{0}',OTRANSFER_ALLOCATED_QTY=OTRANSFER_ALLOCATED_QTY+{1},OTRANSFER_QTY={2},TO_OTRANSFER_QTY={3} where OTRANSFER_ID='{4}' AND LINE_ID={5} AND OTRANSFER_ALLOCATED_QTY >=0 "
                , inv_otransfer_detail.OTRANSFER_STATUS_SC, allocatedQty,inv_otransfer_detail.OTRANSFER_QTY,inv_otransfer_detail.TO_OTRANSFER_QTY, StringUtil.ReplaceSQLInject(inv_otransfer_detail.OTRANSFER_ID), inv_otransfer_detail.LINE_ID, excessQty);

            return ProcessSql(sql, updateDetailSql);
        }

        public int InvOTransPickUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal pickQty, StringBuilder updateDetailSql = null)
        {

            // Moves pickQty from OTRANSFER_ALLOCATED_QTY to OTRANSFER_CONFIRM_QTY, provided at
            // least that much is allocated.
            var sql = string.Format("UPDATE INV_OTRANSFER_DETAIL SET OTRANSFER_STATUS_SC='{0}',OTRANSFER_ALLOCATED_QTY=OTRANSFER_ALLOCATED_QTY-{1},OTRANSFER_CONFIRM_QTY=OTRANSFER_CONFIRM_QTY+{1} where OTRANSFER_ID='{2}' AND LINE_ID={3} AND OTRANSFER_ALLOCATED_QTY >= {1} "
                , inv_otransfer_detail.OTRANSFER_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(inv_otransfer_detail.OTRANSFER_ID), inv_otransfer_detail.LINE_ID);

            return ProcessSql(sql, updateDetailSql);
        }

        public int CancelReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, Nullable<DateTime> receivingDate, string receiptId, decimal lineId, string updateBy, decimal excessQty = 0)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            receiptId = StringUtil.ReplaceSQLInject(receiptId);
            // Subtracts receivedQty from RECEIVED_QTY, but only if the result stays at or above
            // zero. A null receivingDate writes RECEIPT_DATE=NULL and also appends a clause that
            // clears FIRST_RECEIPT_DATE, treating the line as no longer received at all. A
            // non-null date keeps FIRST_RECEIPT_DATE unchanged.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE RECEIPT_DETAIL SET RECEIPT_STATUS_SC='{0}',RECEIVED_QTY=RECEIVED_QTY-{1},RECEIPT_DATE={2},UPDATED_DATE=NOW(),UPDATED_BY='{5}' {6} where RECEIPT_ID='{3}' AND LINE_ID='{4}' AND RECEIVED_QTY-{1} >=0 "
                 , receiptStatus, receivedQty, receivingDate == null ? "NULL" : string.Format("'{0}'", receivingDate.Value.ToString("yyyy-MM-dd HH:mm:ss")), receiptId, lineId, updateBy, receivingDate != null ? "" : ",FIRST_RECEIPT_DATE = NULL"));
        }

        public int ReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime receivingDate, DateTime firstReceivingDate, string receiptId, decimal lineId, string updateBy, bool isExcessQtyIncludeRejectedQty, decimal excessQty = 0,bool isRepeatRec = false, bool IsVirtualAddition = false, decimal? rejectedQty = null, StringBuilder execStrBuilder = null)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            receiptId = StringUtil.ReplaceSQLInject(receiptId);

            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE RECEIPT_DETAIL SET");
            sb.AppendFormat(" RECEIVED_QTY = RECEIVED_QTY + {0}", receivedQty); // 收货数量 = 当前数 + 收货数
            // Because MySQL assigns left to right, this CASE sees RECEIVED_QTY after the addition.
            // For example, expected 100, received 95 plus 5 gives 100, so status 40; receiving 3
            // gives 98, so status 35.
            sb.Append(", RECEIPT_STATUS_SC = case when EXPECTED_QTY <= RECEIVED_QTY then 40 else 35 end");
            sb.AppendFormat(", RECEIPT_DATE = '{0}'", receivingDate.ToString("yyyy-MM-dd HH:mm:ss")); // 收货日期
            sb.AppendFormat(", FIRST_RECEIPT_DATE = '{0}'", firstReceivingDate.ToString("yyyy-MM-dd HH:mm:ss")); // 收货日期
            sb.Append(", UPDATED_DATE = NOW()"); // 最后更新时间
            sb.AppendFormat(", UPDATED_BY = '{0}'", updateBy); // 更新人
            if (rejectedQty != null)
            {
                // Only written when a rejected quantity is supplied; otherwise the stored
                // REJECTED_QTY is left as is.
                sb.AppendFormat(", REJECTED_QTY = {0}", rejectedQty.Value);
            }
            sb.Append(" WHERE");
            sb.AppendFormat(" RECEIPT_ID = '{0}'", receiptId);  // 入库单ID
            sb.AppendFormat(" AND LINE_ID = {0}", lineId);  // 入库单明细ID
            // Repeat receipts and virtual additions may hit a line that is already fully received,
            // so only ordinary receipts require RECEIVED_QTY to still be below EXPECTED_QTY.
            if (!isRepeatRec && !IsVirtualAddition) {
                sb.Append(" AND RECEIVED_QTY < EXPECTED_QTY"); // 收货数量小于预期数量
            }
            // Virtual additions skip the over-receipt cap entirely, so only the id match and the
            // optional check above limit them.
            if (!IsVirtualAddition) {
                if (isExcessQtyIncludeRejectedQty)
                {
                    if (rejectedQty == null)//非退货收货
                    {
                        // The cap is expected minus stored rejected plus the allowed excess. For
                        // example, excess 5, expected 100, rejected 10 and received 90 accepts 5
                        // (95 >= 95) but not 6.
                        sb.AppendFormat(" AND {0} + EXPECTED_QTY - REJECTED_QTY >= RECEIVED_QTY + {1} ", excessQty, receivedQty);
                    }
                    else //退货收销状态
                    {
                        // The WHERE clause sees the stored row, not the REJECTED_QTY assigned
                        // above, so the supplied rejected value is written into the cap directly.
                        sb.AppendFormat(" AND {0} + EXPECTED_QTY - {2} >= RECEIVED_QTY + {1} ", excessQty, receivedQty, rejectedQty.Value);
                    }
                }
                else
                {
                    // Here rejected units do not reduce the cap. Expected 100 with excess 5
                    // accepts receipts up to a total of 105.
                    sb.AppendFormat(" AND {0} + EXPECTED_QTY  >= RECEIVED_QTY + {1} ", excessQty, receivedQty);
                }
            }
            // Same queue-or-run choice as ProcessSql. A returned 1 means only that the text was
            // appended.
            if (execStrBuilder!=null)
            {
                execStrBuilder.Append(sb.ToString() + ";");
                return 1;
            }
            else
            {
                return _crud.ExecuteSqlCommand(sb.ToString());
            }
               
        }

        public string PutAwayUpdatePutAwayDetail(int ptStatus, decimal putawayQty, DateTime updatedDate, string updateBy, string transactionId, string receiptId,decimal lineId)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            transactionId = StringUtil.ReplaceSQLInject(transactionId);
            receiptId = StringUtil.ReplaceSQLInject(receiptId);
            // Only builds and returns the text; the caller decides when and how it is executed.
            // The guard keeps PUTAWAY_QTY from exceeding RECEIVED_QTY.
            return string.Format("UPDATE PUTAWAY_DETAIL SET PT_STATUS_SC='{0}',PUTAWAY_QTY=PUTAWAY_QTY+{1},UPDATED_DATE='{2}', UPDATED_BY='{3}',TRANSACTION_ID='{4}' where RECEIPT_ID='{5}' AND LINE_ID='{6}' AND RECEIVED_QTY >=PUTAWAY_QTY+{1} "
                 , ptStatus, putawayQty, updatedDate.ToString("yyyy-MM-dd HH:mm:ss"), updateBy, transactionId, receiptId, lineId);
        }

        public int ConfirmPutAwayUpdatePutAwayDetail(int ptStatus, DateTime updatedDate, string updateBy, string guid, string operationDeviceType, StringBuilder execStrBuilder = null)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            guid = StringUtil.ReplaceSQLInject(guid);
            operationDeviceType = StringUtil.ReplaceSQLInject(operationDeviceType);
            if (execStrBuilder != null)
            {
                // The PT_STATUS_SC inequality makes a repeated confirmation with the same status
                // match no row. It therefore does not restamp the date, user or device. Both
                // branches build identical text and differ only in being queued or run now.
                execStrBuilder.Append(string.Format("UPDATE PUTAWAY_TASK_DETAIL SET PT_STATUS_SC='{0}',UPDATED_DATE='{1}', UPDATED_BY='{2}',OPERATION_DEVICE_TYPE='{4}' where GUID='{3}' AND PT_STATUS_SC !='{0}' "
                     , ptStatus, updatedDate.ToString("yyyy-MM-dd HH:mm:ss"), updateBy, guid, operationDeviceType) + ";");
                return 1;
            }
            else
            {
                return _crud.ExecuteSqlCommand(string.Format("UPDATE PUTAWAY_TASK_DETAIL SET PT_STATUS_SC='{0}',UPDATED_DATE='{1}', UPDATED_BY='{2}',OPERATION_DEVICE_TYPE='{4}' where GUID='{3}' AND PT_STATUS_SC !='{0}' "
                    , ptStatus, updatedDate.ToString("yyyy-MM-dd HH:mm:ss"), updateBy, guid, operationDeviceType));
            }
        }

        public List<shipping_detail_history> GetSameDayShipped(DateTime date)
        {
            // Converts both sides with str_to_date and the same date-only format. Every history
            // row whose CREATED_DATE falls on the given calendar day is returned, whatever its
            // time of day.
            return _crud.SqlQuery<shipping_detail_history>(string.Format("SELECT sdh.* FROM shipping_detail_history sdh WHERE str_to_date(sdh.CREATED_DATE,'%Y-%m-%d') = str_to_date('{0}','%Y-%m-%d')", date.ToString("yyyy-MM-dd")), null);
        }

        public int PalletizedUpdateReceiptDetail(receipt_detail receiptDetail, decimal PalletizedQty)
        {
            // Adds PalletizedQty and takes the status and updater from the entity. The guard only
            // excludes rows whose stored PALLETIZED_QTY is already negative, so there is no upper
            // limit against received quantity.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE RECEIPT_DETAIL SET RECEIPT_STATUS_SC = '{0}', PALLETIZED_QTY = PALLETIZED_QTY + {1},UPDATED_BY = '{2}',UPDATED_DATE=NOW() WHERE RECEIPT_ID='{3}' AND LINE_ID ='{4}' AND  PALLETIZED_QTY >=0 " +
                string.Empty
                 , receiptDetail.RECEIPT_STATUS_SC, PalletizedQty, StringUtil.ReplaceSQLInject(receiptDetail.UPDATED_BY), StringUtil.ReplaceSQLInject(receiptDetail.RECEIPT_ID), receiptDetail.LINE_ID));
        }
        public int AllocateUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal allocatedQty, decimal excessQty = 0, StringBuilder updateDetailSql = null)
        {
            // Overwrites TRANSFER_QTY with the entity's value while adding allocatedQty. The guard
            // reads the stored allocated quantity before the addition, so it does not cap
            // allocation against the transfer quantity.
            var sql = string.Format("UPDATE INV_TRANSFER_DETAIL SET TRANSFER_STATUS_SC='{0}',TRANSFER_ALLOCATED_QTY=TRANSFER_ALLOCATED_QTY+{1},TRANSFER_QTY={2} where TRANSFER_ID='{3}' AND LINE_ID='{4}' AND TRANSFER_ALLOCATED_QTY >=0 "
                , inv_transfer_detail.TRANSFER_STATUS_SC, allocatedQty, inv_transfer_detail.TRANSFER_QTY, StringUtil.ReplaceSQLInject(inv_transfer_detail.TRANSFER_ID), inv_transfer_detail.LINE_ID, excessQty);

            return ProcessSql(sql, updateDetailSql);
        }

        public int UpdateShippingOrderStatus(UpdateShippingOrderStatusParam param)
        {
            string updateBy = StringUtil.ReplaceSQLInject(param.UPDATED_BY);
            string orderId = StringUtil.ReplaceSQLInject(param.OrderId);
            
            // Builds one semicolon-separated batch that sets the same status on the order header,
            // its details, its pick details and, when requested, its stock-up details. The batch
            // is sent in a single ExecuteSqlCommand call. IsCancel and IsClosed are independent,
            // so both flags can be applied at once.
            StringBuilder result = new StringBuilder();
            // 更新出库单
            result.Append("UPDATE SHIPPING_ORDER ");
            result.AppendFormat("SET ORDER_STATUS_SC = '{0}', UPDATED_DATE = NOW(), UPDATED_BY = '{1}' ", param.UpdatedStatus, updateBy);
            if (param.IsCancel)
            {
                result.Append(", IS_CANCEL = 'Y' ");
            }
            if (param.IsClosed)
            {
                result.Append(", CLOSED_DATE = NOW() ");
            }
            result.AppendFormat("WHERE SHIPPING_ORDER_ID = '{0}'; ", orderId);
            // 更新出库单明细
            result.Append("UPDATE SHIPPING_ORDER_DETAIL ");
            result.AppendFormat("SET ORDER_STATUS_SC = '{0}', UPDATED_DATE = NOW(), UPDATED_BY = '{1}' ", param.UpdatedStatus, updateBy);
            result.AppendFormat("WHERE SHIPPING_ORDER_ID = '{0}'; ", orderId);
            // 更新拣货单明细
            result.Append("UPDATE SHIPPING_PICK_DETAIL ");
            result.AppendFormat("SET ORDER_STATUS_SC = '{0}', UPDATED_DATE = NOW(), UPDATED_BY = '{1}' ", param.UpdatedStatus, updateBy);
            result.AppendFormat("WHERE SHIPPING_ORDER_ID = '{0}'; ", orderId);
            if (param.UpdateStockup)
            {
                // 更新备货单
                result.Append("UPDATE SHIPPING_STOCKUP_DETAIL ");
                result.AppendFormat("SET STOCKUP_STATUS_SC = '{0}', UPDATED_DATE = NOW(), UPDATED_BY = '{1}' ", param.UpdatedStatus, updateBy);
                result.AppendFormat("WHERE SHIPPING_ORDER_ID = '{0}'; ", orderId);
            }
            // 更新执行步骤
            result.Append("UPDATE SHIPPING_PROCESS_LIST ");
            result.Append("SET PROCESS_STATUS = 30, EXECUTE_B_DATE = NOW(), EXECUTE_E_DATE = NOW() ");
            // Only the process step whose EXECUTE_OPSTEP_SC equals the new status is marked, with
            // begin and end times both set to now.
            result.AppendFormat("WHERE ORDER_ID = '{0}' AND EXECUTE_OPSTEP_SC = {1}; ", orderId, param.UpdatedStatus);
            return _crud.ExecuteSqlCommand(result.ToString());
        }

        /// <summary>
        ///  配分更新addition加值订单明细
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        public int VasAllocateUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal allocatedQty)
        {
            // Adds allocatedQty only while VAS_QTY still covers the new allocated total. For
            // example, quantity 10 with 6 allocated accepts 4 but not 5.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_ALLOCATED_QTY=VAS_ALLOCATED_QTY+{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_QTY >=VAS_ALLOCATED_QTY + {1} "
                , vas_order_detail.VAS_STATUS_SC, allocatedQty, StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID), vas_order_detail.LINE_ID));
        }
        /// <summary>
        /// 拣货更新addition加值订单明细
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Moves pickQty from allocated to picked. It needs enough allocated units and keeps
            // the picked total within VAS_QTY.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_ALLOCATED_QTY=VAS_ALLOCATED_QTY-{1},VAS_PICKED_QTY=VAS_PICKED_QTY+{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_ALLOCATED_QTY >= {1} AND VAS_QTY >=VAS_PICKED_QTY + {1} "
                , vas_order_detail.VAS_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID), vas_order_detail.LINE_ID));
        }
        /// <summary>
        /// 取消拣货更新addition加值订单明细
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasCancelPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Moves pickQty from picked back to allocated. It requires at least that many picked
            // and keeps the new allocated total within VAS_QTY.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_ALLOCATED_QTY=VAS_ALLOCATED_QTY+{1},VAS_PICKED_QTY=VAS_PICKED_QTY-{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_PICKED_QTY >= {1} AND VAS_QTY >=VAS_ALLOCATED_QTY + {1} "
                , vas_order_detail.VAS_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID), vas_order_detail.LINE_ID));
        }
        /// <summary>
        ///完成作业确认更新addition加值订单明细
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Moves pickQty from VAS_PICKED_QTY to VASED_QTY, provided at least that many are
            // still picked.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_PICKED_QTY=VAS_PICKED_QTY - {1},VASED_QTY=VASED_QTY +{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_PICKED_QTY >= {1} "
                , vas_order_detail.VAS_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID), vas_order_detail.LINE_ID));
        }

        /// <summary>
        ///取消完成作业确认更新addition加值订单明细--pickQty传正值
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasCancelFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Moves pickQty back from VASED_QTY to VAS_PICKED_QTY. The guard needs at least that
            // many finished, so a negative pickQty would flip the direction of the move.
            return _crud.ExecuteSqlCommand(string.Format("UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_PICKED_QTY=VAS_PICKED_QTY + {1},VASED_QTY=VASED_QTY - {1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VASED_QTY >= {1} "
                , vas_order_detail.VAS_STATUS_SC, pickQty, StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID), vas_order_detail.LINE_ID));
        }

        public int ExecuteStringBuild(StringBuilder sb)
        {
            // An empty builder means nothing was queued, so 0 is returned without calling the
            // repository.
            if (sb.Length == 0)
            {
                return 0;
            }
            else
            {
                return _crud.ExecuteSqlCommand(sb.ToString());
            }
        }

    }
}
