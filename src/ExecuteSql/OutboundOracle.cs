/*
 * Builds and runs Oracle-dialect UPDATE statements (to_date, SYSDATE) that move quantities between
 * the allocated, picked, shipped, confirmed, received and put-away columns of order lines. These
 * cover outbound, transfer, move, relabel/unpack, inbound and value-added flows. Most statements
 * carry a WHERE guard so a quantity can't go negative or past its order quantity; when the guard
 * fails, no row matches and nothing changes. Several methods take an optional StringBuilder. When
 * given one, they append the statement instead of running it and return 1, so a caller can collect
 * many updates and run them later through ExecuteStringBuild, which splits on ';'. All database
 * access goes through the injected _crud.
 */
using Autofac;
using MySqlConnector;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace SCM.WMS7.Service.ExecuteSql
{
    public class OutboundOracle : SCM.WMS7.Service.IService.IOutboundSql
    {
        /// <summary>
        /// The only path to the database: every method ends in its ExecuteSqlCommand or SqlQuery
        /// unless it just appends to a caller's batch or returns the SQL text.
        /// </summary>
        private CrudRepositoryBase _crud;

        public OutboundOracle(CrudRepositoryBase crud)
        {
            _crud = crud;
        }

        #region 出库业务

        /// <summary>
        /// 更新出库订单数量和状态
        /// </summary>
        /// <param name="shippingOrderDetail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        public int AllocateUpdateShippingDetail(shipping_order_detail shippingOrderDetail, decimal allocatedQty, decimal excessQty = 0, bool ischeckqty = true)
        {
            //更新分配数量和状态
            string sql = string.Format(@"UPDATE SHIPPING_ORDER_DETAIL SET ORDER_STATUS_SC='{0}',ALLOCATED_QTY=ALLOCATED_QTY+{1},ORDER_QTY={2}  where SHIPPING_ORDER_ID='{3}' AND LINE_ID='{4}' {5}",
                                                shippingOrderDetail.ORDER_STATUS_SC,
                                                allocatedQty,
                                                shippingOrderDetail.ORDER_QTY,
                                                StringUtil.ReplaceSQLInject(shippingOrderDetail.SHIPPING_ORDER_ID),
                                                shippingOrderDetail.LINE_ID,
                                                ischeckqty ? $" AND {shippingOrderDetail.ORDER_QTY}+{excessQty} >=ALLOCATED_QTY+PICKED_QTY+SHIPPED_QTY+{allocatedQty} " : "");
            // ORDER_QTY is overwritten with the in-memory value while ALLOCATED_QTY is
            // incremented. With ischeckqty, the row only updates if ORDER_QTY plus excessQty still
            // covers allocated + picked + shipped + the new amount. Example: ORDER_QTY 10,
            // excessQty 2, existing 4+3+1=8, allocatedQty 5 gives 12 >= 13, which is false, so
            // nothing changes.
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 更新出库订单总数和状态
        /// </summary>
        /// <param name="shippingorder"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        public int MulAllocateUpdateShippingOrder(shipping_order shippingorder, decimal allocatedQty, decimal excessQty = 0)
        {
            // SET expressions read the row as it was before the statement, so the CASE compares
            // the old TOTAL_ALLOCATED_QTY. Example: allocated 8, order 10, adding 5 gives
            // allocated 13 with order still 10 (8 is not > 10). A later call would then raise the
            // order total to 13.
            string sql = string.Format(@"UPDATE SHIPPING_ORDER SET ORDER_STATUS_SC='{0}',TOTAL_ALLOCATED_QTY=TOTAL_ALLOCATED_QTY+{1},TOTAL_ORDER_QTY=(CASE WHEN TOTAL_ALLOCATED_QTY > TOTAL_ORDER_QTY THEN TOTAL_ALLOCATED_QTY ELSE TOTAL_ORDER_QTY END) WHERE SHIPPING_ORDER_ID='{2}' ",
                shippingorder.ORDER_STATUS_SC,
                allocatedQty,
                StringUtil.ReplaceSQLInject(shippingorder.SHIPPING_ORDER_ID),
                 excessQty);
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 拣货执行更新出库订单拣选明细状态和执行资料
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="allocatedQty"></param>
        /// <param name="pickQty"></param>
        /// <param name="operationDeviceType">设备类型</param>
        /// <returns></returns>
        public int PickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal allocatedQty, decimal pickQty, string operationDeviceType)
        {
            // Unlike most methods here, values go in as positional parameters @p0–@p10 rather than
            // as formatted text, so the argument order below must match that numbering.
            // allocatedQty is both subtracted and used as the guard (@p10), so ALLOCATED_QTY never
            // drops below zero. pickQty is added separately, so the two amounts need not be equal.
            string sql = "UPDATE SHIPPING_PICK_DETAIL SET ORDER_STATUS_SC=@p0,ALLOCATED_QTY=ALLOCATED_QTY-@p1,PICKED_QTY=PICKED_QTY+@p2,PICKED_DATE=to_date(@p3, 'yyyy-MM-dd hh24:mi:ss'),PICKED_BY=@p4,TO_LPN_ID=@p5,TO_CASE_ID=@p6,TO_LOC=@p7,OPERATION_DEVICE_TYPE=@p8  where PICK_ID=@p9 AND ALLOCATED_QTY>=@p10 ";
            // PICKED_DATE must be set, because reading .Value on a null Nullable throws
            // InvalidOperationException. It is formatted with HH (24-hour) to match Oracle's hh24
            // mask, and changing either side breaks the to_date parse.
            return _crud.ExecuteSqlCommand(sql
                , shippingPickDetail.ORDER_STATUS_SC
                , allocatedQty
                , pickQty
                , shippingPickDetail.PICKED_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss")
                , shippingPickDetail.PICKED_BY
                , shippingPickDetail.TO_LPN_ID
                , shippingPickDetail.TO_CASE_ID
                , shippingPickDetail.TO_LOC
                , operationDeviceType
                , shippingPickDetail.PICK_ID
                , allocatedQty);
        }

        /// <summary>
        /// 更新出库拣选明细的备货单明细Id
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="stockuplineId"></param>
        public void UpdatePickDetailStockupLineId(shipping_pick_detail shippingPickDetail, decimal stockuplineId)
        {
            // Writes STOCKUP_LINE_ID with no guard, and the affected count is not returned, so the
            // caller can't tell whether a pick row matched.
            string sql = $@"UPDATE SHIPPING_PICK_DETAIL SET STOCKUP_LINE_ID={stockuplineId} WHERE PICK_ID='{StringUtil.ReplaceSQLInject(shippingPickDetail.PICK_ID)}'";

            _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 作废执行更新出库订单拣选明细状态和执行资料
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="pickQty"></param>
        /// <param name="operationDeviceType">设备类型</param>
        /// <returns></returns>
        public int CancelPickUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal pickQty, string operationDeviceType)
        {
            // Reverses a pick: {1} moves from PICKED_QTY back to ALLOCATED_QTY, and the picked and
            // D_PICKED audit columns are cleared. Placeholders are out of order ({2} is PICK_ID,
            // {3} the device type), so the argument order must stay as written. The guard stops
            // the reversal when fewer units were picked than are being cancelled.
            string sql = string.Format(@"UPDATE SHIPPING_PICK_DETAIL SET ORDER_STATUS_SC='{0}',ALLOCATED_QTY=ALLOCATED_QTY+{1},PICKED_QTY=PICKED_QTY-{1},PICKED_DATE=null,PICKED_BY=null,D_PICKED_DATE=null,D_PICKED_BY=null,OPERATION_DEVICE_TYPE='{3}'  where PICK_ID='{2}' AND PICKED_QTY-{1}>=0 ",
              shippingPickDetail.ORDER_STATUS_SC,
              pickQty,
              StringUtil.ReplaceSQLInject(shippingPickDetail.PICK_ID),
              StringUtil.ReplaceSQLInject(operationDeviceType));
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 发运确认执行更新出库订单拣选明细状态和执行资料
        /// </summary>
        /// <param name="shippingPickDetail"></param>
        /// <param name="shippingQty"></param>
        /// <param name="operationDeviceType"></param>
        /// <returns></returns>
        public int ShippingUpdateShippingPickDetail(shipping_pick_detail shippingPickDetail, decimal shippingQty, string operationDeviceType)
        {
            // Moves {1} from PICKED_QTY to SHIPPED_QTY, guarded by PICKED_QTY >= {1}. Here {4} is
            // PICK_ID and {5} the device type. SHIPPED_DATE must be non-null because .Value is
            // read.
            string sql = string.Format(@"UPDATE SHIPPING_PICK_DETAIL SET ORDER_STATUS_SC='{0}',PICKED_QTY=PICKED_QTY-{1},SHIPPED_QTY=SHIPPED_QTY+{1}, SHIPPED_BY='{2}',SHIPPED_DATE=to_date('{3}', 'yyyy-MM-dd hh24:mi:ss'),OPERATION_DEVICE_TYPE='{5}'  where PICK_ID='{4}' AND PICKED_QTY >= {1} ",
                  shippingPickDetail.ORDER_STATUS_SC,
                  shippingQty,
                  StringUtil.ReplaceSQLInject(shippingPickDetail.SHIPPED_BY),
                  shippingPickDetail.SHIPPED_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss"),
                  StringUtil.ReplaceSQLInject(shippingPickDetail.PICK_ID),
                  StringUtil.ReplaceSQLInject(operationDeviceType));
            return _crud.ExecuteSqlCommand(sql);
        }
        #endregion

        #region 调拨业务
        public int InvTransferAllocateUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal allocatedQty, StringBuilder updateDetailSql = null)
        {
            // The guard keeps TRANSFER_ALLOCATED_QTY within TRANSFER_QTY. Example: with
            // TRANSFER_QTY 10 and 7 already allocated, allocating 4 matches no row.
            string sql = string.Format(@"UPDATE INV_TRANSFER_DETAIL SET TRANSFER_STATUS_SC='{0}',TRANSFER_ALLOCATED_QTY=TRANSFER_ALLOCATED_QTY+{1} where TRANSFER_ID='{2}' AND LINE_ID='{3}' AND TRANSFER_QTY >=TRANSFER_ALLOCATED_QTY+{1} ",
                                   inv_transfer_detail.TRANSFER_STATUS_SC,
                                   allocatedQty,
                                   StringUtil.ReplaceSQLInject(inv_transfer_detail.TRANSFER_ID),
                                   inv_transfer_detail.LINE_ID);
            // With a batch builder, the statement goes through ProcessSql's append path and 1 is
            // returned whether or not the row will later match. The real count is known only when
            // the batch runs.
            if (updateDetailSql != null)
            {
                ProcessSql(sql, updateDetailSql);
                return 1;
            }
            return _crud.ExecuteSqlCommand(sql);
        }

        public int InvTransferPickUpdateInvTransferDetail(inv_transfer_detail inv_transfer_detail, decimal pickQty, StringBuilder updateDetailSql = null)
        {
            // Moves {1} from allocated to confirmed. One guard keeps confirmed within
            // TRANSFER_QTY, and the other keeps allocated from going negative.
            string sql = string.Format(@"UPDATE INV_TRANSFER_DETAIL SET TRANSFER_STATUS_SC='{0}',TRANSFER_ALLOCATED_QTY=TRANSFER_ALLOCATED_QTY- {1},TRANSFER_CONFIRM_QTY=TRANSFER_CONFIRM_QTY+{1} where TRANSFER_ID='{2}' AND LINE_ID='{3}' AND TRANSFER_QTY >=TRANSFER_CONFIRM_QTY+{1} AND TRANSFER_ALLOCATED_QTY >= {1} ",
                                   inv_transfer_detail.TRANSFER_STATUS_SC,
                                   pickQty,
                                   StringUtil.ReplaceSQLInject(inv_transfer_detail.TRANSFER_ID),
                                   inv_transfer_detail.LINE_ID);
            // ProcessSql runs the statement immediately when no builder was passed, and otherwise
            // only queues it.
            return ProcessSql(sql, updateDetailSql);
        }
        #endregion

        #region 移库业务
        public int InvMoveAllocateUpdateInvMoveDetail(inv_move_detail inv_move_detail, decimal allocatedQty, StringBuilder updateDetailSql = null)
        {
            // Same shape as the transfer allocate: MOVE_ALLOCATED_QTY grows by {1} only while it
            // stays within MOVE_QTY.
            string sql = string.Format(@"UPDATE INV_MOVE_DETAIL SET MOVE_STATUS_SC='{0}',MOVE_ALLOCATED_QTY=MOVE_ALLOCATED_QTY+{1} where MOVE_ID='{2}' AND LINE_ID='{3}' AND MOVE_QTY >=MOVE_ALLOCATED_QTY+{1} ",
                                     inv_move_detail.MOVE_STATUS_SC,
                                     allocatedQty,
                                     StringUtil.ReplaceSQLInject(inv_move_detail.MOVE_ID),
                                     inv_move_detail.LINE_ID);
            return ProcessSql(sql, updateDetailSql);
        }

        private int ProcessSql(string sql, StringBuilder updateDetailSql = null)
        {
            if (updateDetailSql != null)
            {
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
            // Moves {1} from MOVE_ALLOCATED_QTY to MOVE_CONFIRM_QTY, guarded so confirmed stays
            // within MOVE_QTY and allocated never goes negative.
            string sql = string.Format(@"UPDATE INV_MOVE_DETAIL SET MOVE_STATUS_SC='{0}',MOVE_ALLOCATED_QTY=MOVE_ALLOCATED_QTY-{1},MOVE_CONFIRM_QTY=MOVE_CONFIRM_QTY+{1} where MOVE_ID='{2}' AND LINE_ID='{3}' AND MOVE_QTY >=MOVE_CONFIRM_QTY+{1} AND MOVE_ALLOCATED_QTY >= {1} ",
                                    inv_move_detail.MOVE_STATUS_SC,
                                    pickQty,
                                    StringUtil.ReplaceSQLInject(inv_move_detail.MOVE_ID),
                                    inv_move_detail.LINE_ID);
            return ProcessSql(sql, updateDetailSql);
        }
        #endregion

        #region 贴标拆箱业务

        /// <summary>
        /// 贴标拆箱：更新源库存项的贴标拆箱数量、状态，保证数量大于等于头信息上指定的数量
        /// </summary>
        /// <param name="inv_otransfer_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        public int InvOTransferAllocateUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal allocatedQty, decimal excessQty = 0, StringBuilder updateDetailSql = null)
        {
            //更新贴标拆箱通知单分配数量和拆分数量
            string sql = string.Format(@"UPDATE INV_OTRANSFER_DETAIL SET OTRANSFER_STATUS_SC='{0}',OTRANSFER_ALLOCATED_QTY=OTRANSFER_ALLOCATED_QTY+{1},OTRANSFER_QTY={2},TO_OTRANSFER_QTY={3} where OTRANSFER_ID='{4}' AND LINE_ID={5} AND OTRANSFER_ALLOCATED_QTY >=0 ",
                                 inv_otransfer_detail.OTRANSFER_STATUS_SC,
                                 allocatedQty,
                                 inv_otransfer_detail.OTRANSFER_QTY,
                                 inv_otransfer_detail.TO_OTRANSFER_QTY,
                                 StringUtil.ReplaceSQLInject(inv_otransfer_detail.OTRANSFER_ID),
                                 inv_otransfer_detail.LINE_ID,
                                 excessQty);
            // Unlike ProcessSql, this puts the ';' before the statement, and only when the builder
            // already holds more than one character. A builder filled in either style still splits
            // into whole statements in ExecuteStringBuild, because empty pieces are skipped there.
            if (updateDetailSql != null)
            {
                if (updateDetailSql.Length > 1)
                {
                    updateDetailSql.AppendFormat(";{0}", sql);
                }
                else
                {
                    updateDetailSql.Append(sql);
                }
                return 1;
            }
            // The statement overwrites OTRANSFER_QTY and TO_OTRANSFER_QTY with the in-memory
            // values and only increments the allocated amount. Its one guard checks that
            // OTRANSFER_ALLOCATED_QTY was not negative before the update. LINE_ID is compared
            // unquoted here.
            return _crud.ExecuteSqlCommand(sql);
        }

        public int InvOTransPickUpdateInvOTransferDetail(inv_otransfer_detail inv_otransfer_detail, decimal pickQty, StringBuilder updateDetailSql = null)
        {
            //更新贴标拆箱通知单分配数量和拆分数量
            string sql = string.Format(@"UPDATE INV_OTRANSFER_DETAIL SET OTRANSFER_STATUS_SC='{0}',OTRANSFER_ALLOCATED_QTY=OTRANSFER_ALLOCATED_QTY-{1},OTRANSFER_CONFIRM_QTY=OTRANSFER_CONFIRM_QTY+{1} where OTRANSFER_ID='{2}' AND LINE_ID={3} AND OTRANSFER_ALLOCATED_QTY >={1} ",
                                  inv_otransfer_detail.OTRANSFER_STATUS_SC,
                                  pickQty,
                                  StringUtil.ReplaceSQLInject(inv_otransfer_detail.OTRANSFER_ID),
                                  inv_otransfer_detail.LINE_ID);
            // Uses the same leading-separator rule as the allocate variant. The guard
            // OTRANSFER_ALLOCATED_QTY >= {1} keeps the allocated amount from going negative as {1}
            // moves to OTRANSFER_CONFIRM_QTY.
            if (updateDetailSql != null)
            {
                if (updateDetailSql.Length > 1)
                {
                    updateDetailSql.AppendFormat(";{0}", sql);
                }
                else
                {
                    updateDetailSql.Append(sql);
                }
                return 1;
            }
            return _crud.ExecuteSqlCommand(sql);
        }
        #endregion

        #region 入库业务

        /// <summary>
        /// Subtracts receivedQty from RECEIVED_QTY, guarded so the result can't go below zero. A
        /// null receivingDate writes NULL to RECEIPT_DATE and also appends the {5} fragment that
        /// clears FIRST_RECEIPT_DATE. A non-null date is converted with to_date, and
        /// FIRST_RECEIPT_DATE is left alone.
        /// </summary>
        public int CancelReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime? receivingDate, string receiptId, decimal lineId, string updateBy, decimal excessQty = 0)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            receiptId = StringUtil.ReplaceSQLInject(receiptId);
            //更新收货数量和状态
            string sql = string.Format(@"UPDATE RECEIPT_DETAIL SET RECEIPT_STATUS_SC='{0}',RECEIVED_QTY=RECEIVED_QTY-{1},RECEIPT_DATE={2},UPDATED_DATE=SYSDATE {5}  where RECEIPT_ID='{3}' AND LINE_ID='{4}' AND RECEIVED_QTY-{1} >=0 ",
                receiptStatus,
                receivedQty,
                receivingDate == null ? "NULL" : $@"to_date('{receivingDate.Value.ToString("yyyy-MM-dd HH:mm:ss")}', 'yyyy-MM-dd hh24:mi:ss')",
                receiptId,
                lineId,
                receivingDate == null ? ",FIRST_RECEIPT_DATE = NULL" : "");
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// The statement is built piece by piece because the WHERE guards depend on the repeat,
        /// virtual-addition and rejected-quantity flags.
        /// </summary>
        public int ReceivingUpdateReceiptDetail(int receiptStatus, decimal receivedQty, DateTime receivingDate, DateTime firstReceivingDate, string receiptId, decimal lineId, string updateBy, bool isExcessQtyIncludeRejectedQty, decimal excessQty = 0, bool isRepeatRec = false, bool IsVirtualAddition = false, decimal? rejectedQty = default, StringBuilder execStrBuilder = null)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            receiptId = StringUtil.ReplaceSQLInject(receiptId);
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("UPDATE RECEIPT_DETAIL SET");
            sbSql.AppendFormat(" RECEIVED_QTY = RECEIVED_QTY + {0}", receivedQty);
            // The CASE is evaluated against the row before the increment, so it asks whether the
            // old received amount plus this receipt reaches EXPECTED_QTY. Example: expected 10 and
            // received 6; receiving 4 gives status 40, while receiving 3 gives 35.
            sbSql.AppendFormat(", RECEIPT_STATUS_SC = CASE WHEN EXPECTED_QTY <= RECEIVED_QTY + {0} THEN 40 ELSE 35 END", receivedQty);
            sbSql.AppendFormat(", RECEIPT_DATE = to_date('{0}', 'yyyy-MM-dd hh24:mi:ss')", receivingDate.ToString("yyyy-MM-dd HH:mm:ss"));
            sbSql.AppendFormat(", FIRST_RECEIPT_DATE = to_date('{0}', 'yyyy-MM-dd hh24:mi:ss')", firstReceivingDate.ToString("yyyy-MM-dd HH:mm:ss"));
            sbSql.Append(", UPDATED_DATE = SYSDATE");
            sbSql.AppendFormat(", UPDATED_BY = '{0}'", updateBy);
            //拒收数
            if (rejectedQty != null)
                sbSql.AppendFormat(", REJECTED_QTY = {0}", rejectedQty.Value);
            sbSql.Append(" WHERE");
            sbSql.AppendFormat(" RECEIPT_ID = '{0}'", receiptId);
            // A normal first receipt (neither repeat nor virtual addition) is also limited to
            // lines not yet fully received. A virtual addition gets no quantity guard at all, so
            // only the receipt id and line decide the match.
            sbSql.AppendFormat(" AND LINE_ID = '{0}'", lineId);
            //非重复收货
            if (isRepeatRec == false && IsVirtualAddition == false)
                sbSql.Append(" AND RECEIVED_QTY < EXPECTED_QTY");
            //非虚拟扩容
            if (IsVirtualAddition == false)
            {
                //包含拒收数量
                if (isExcessQtyIncludeRejectedQty == true)
                {
                    // With rejections included, the ceiling is excessQty + EXPECTED_QTY minus the
                    // rejected amount: the stored REJECTED_QTY when none is passed, otherwise the
                    // new value. Example: excess 2, expected 10, rejected 3, received 5; receiving
                    // 4 gives 9 >= 9, so the row updates, but receiving 5 does not.
                    if (rejectedQty == null)
                    {
                        sbSql.AppendFormat(" AND {0} + EXPECTED_QTY - REJECTED_QTY >= RECEIVED_QTY + {1} ", excessQty, receivedQty);
                    }
                    //包含拒收
                    else
                    {
                        sbSql.AppendFormat(" AND {0} + EXPECTED_QTY - {2} >= RECEIVED_QTY + {1} ", excessQty, receivedQty, rejectedQty.Value);
                    }

                }
                //非包含拒收数量
                else
                {
                    // Without that flag, rejections don't lower the ceiling. Example: excess 2 and
                    // expected 10 allow RECEIVED_QTY up to 12.
                    sbSql.AppendFormat(" AND {0} + EXPECTED_QTY  >= RECEIVED_QTY + {1} ", excessQty, receivedQty);
                }
            }


            // With execStrBuilder, the statement is appended with its ';' terminator and 1 is
            // returned without running it.
            if (execStrBuilder != null)
            {
                execStrBuilder.Append(sbSql.ToString() + ";");
                return 1;
            }

            return _crud.ExecuteSqlCommand(sbSql.ToString());
        }

        /// <summary>
        /// Only builds and returns the SQL; the caller decides whether to run or batch it. The
        /// guard keeps PUTAWAY_QTY within RECEIVED_QTY.
        /// </summary>
        public string PutAwayUpdatePutAwayDetail(int ptStatus, decimal putawayQty, DateTime updatedDate, string updateBy, string transactionId, string receiptId, decimal lineId)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            transactionId = StringUtil.ReplaceSQLInject(transactionId);
            receiptId = StringUtil.ReplaceSQLInject(receiptId);
            string sql = string.Format(@"UPDATE PUTAWAY_DETAIL SET PT_STATUS_SC='{0}',PUTAWAY_QTY=PUTAWAY_QTY+{1},UPDATED_DATE=to_date('{2}', 'yyyy-MM-dd hh24:mi:ss'), UPDATED_BY='{3}',TRANSACTION_ID='{4}' where RECEIPT_ID='{5}' AND LINE_ID='{6}' AND RECEIVED_QTY >=PUTAWAY_QTY+{1} ",
                    ptStatus,
                    putawayQty,
                    updatedDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    updateBy,
                    transactionId,
                    receiptId,
                    lineId);
            return sql;
        }

        public int ConfirmPutAwayUpdatePutAwayDetail(int ptStatus, DateTime updatedDate, string updateBy, string guid, string operationDeviceType, StringBuilder execStrBuilder = null)
        {
            updateBy = StringUtil.ReplaceSQLInject(updateBy);
            guid = StringUtil.ReplaceSQLInject(guid);
            operationDeviceType = StringUtil.ReplaceSQLInject(operationDeviceType);
            // Both branches build the same statement, and the batch branch just routes it through
            // ProcessSql's append path. The PT_STATUS_SC != ptStatus guard means a repeat confirm
            // with the same status matches no rows.
            if (execStrBuilder != null)
            {
                ProcessSql(string.Format(@"UPDATE PUTAWAY_TASK_DETAIL SET PT_STATUS_SC='{0}',UPDATED_DATE=to_date('{1}', 'yyyy-MM-dd hh24:mi:ss'), UPDATED_BY='{2}',OPERATION_DEVICE_TYPE='{4}' where GUID='{3}' AND  PT_STATUS_SC !='{0}'  ",
                  ptStatus,
                  updatedDate.ToString("yyyy-MM-dd HH:mm:ss"),
                  updateBy,
                  guid,
                  operationDeviceType), execStrBuilder);
                return 1;
            }
            else
            {
                return _crud.ExecuteSqlCommand(string.Format(@"UPDATE PUTAWAY_TASK_DETAIL SET PT_STATUS_SC='{0}',UPDATED_DATE=to_date('{1}', 'yyyy-MM-dd hh24:mi:ss'), UPDATED_BY='{2}',OPERATION_DEVICE_TYPE='{4}' where GUID='{3}' AND  PT_STATUS_SC !='{0}'  ",
                    ptStatus,
                    updatedDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    updateBy,
                    guid,
                    operationDeviceType));
            }
        }

        public List<shipping_detail_history> GetSameDayShipped(DateTime date)
        {
            // Cuts CREATED_DATE to its calendar day by converting it to text and back, so every
            // row created on that day matches regardless of time. The yyyy-MM-dd format drops the
            // time part of date.
            string sql = string.Format(@"SELECT sdh.* FROM shipping_detail_history sdh WHERE to_date(to_char(sdh.CREATED_DATE,'YYYY-MM-DD'),'YYYY-MM-DD') = to_date('{0}','YYYY-MM-DD')", date.ToString("yyyy-MM-dd"));
            return _crud.SqlQuery<shipping_detail_history>(sql);
        }

        /// <summary>
        /// 更新收货明细的包装通知数
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <param name="PalletizedQty"></param>
        /// <returns></returns>
        public int PalletizedUpdateReceiptDetail(receipt_detail receiptDetail, decimal PalletizedQty)
        {
            // Adds PalletizedQty and writes the status and updater. The only guard is that
            // PALLETIZED_QTY was non-negative, so this statement applies no upper limit against
            // the received quantity.
            string sql = $@"UPDATE RECEIPT_DETAIL SET RECEIPT_STATUS_SC = '{receiptDetail.RECEIPT_STATUS_SC}', PALLETIZED_QTY = PALLETIZED_QTY + {PalletizedQty},UPDATED_BY = '{StringUtil.ReplaceSQLInject(receiptDetail.UPDATED_BY)}',UPDATED_DATE=SYSDATE WHERE RECEIPT_ID='{StringUtil.ReplaceSQLInject(receiptDetail.RECEIPT_ID)}' AND LINE_ID ='{receiptDetail.LINE_ID}' AND  PALLETIZED_QTY >=0 ";
            return _crud.ExecuteSqlCommand(sql);
        }

        #endregion

        /// <summary>
        /// 通过履约任务回滚提货单状态
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public int UpdateShippingOrderStatus(UpdateShippingOrderStatusParam param)
        {
            // Builds several ';'-terminated statements in one builder and runs them one by one
            // through ExecuteStringBuild. This gives the header, detail, pick-detail, optional
            // stockup-detail and process-list rows the same status, and the result is the summed
            // count.
            string updatedby = StringUtil.ReplaceSQLInject(param.UPDATED_BY);
            string orderId = StringUtil.ReplaceSQLInject(param.OrderId);
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE SHIPPING_ORDER ");
            sb.Append($"SET ORDER_STATUS_SC = '{param.UpdatedStatus}', UPDATED_DATE = SYSDATE, UPDATED_BY = '{updatedby}' ");
            // The optional cancel and close columns are appended before the WHERE so they join the
            // same SET list.
            if (param.IsCancel)
            {
                sb.Append(", IS_CANCEL = 'Y' ");
            }

            if (param.IsClosed)
            {
                sb.Append(", CLOSED_DATE = SYSDATE ");
            }

            sb.Append($"WHERE SHIPPING_ORDER_ID = '{orderId}';");

            sb.Append("UPDATE SHIPPING_ORDER_DETAIL ");
            sb.Append($"SET ORDER_STATUS_SC = '{param.UpdatedStatus}', UPDATED_DATE = SYSDATE, UPDATED_BY = '{updatedby}' ");
            sb.Append($"WHERE SHIPPING_ORDER_ID = '{orderId}';");

            sb.Append("UPDATE SHIPPING_PICK_DETAIL ");
            sb.Append($"SET ORDER_STATUS_SC = '{param.UpdatedStatus}', UPDATED_DATE = SYSDATE, UPDATED_BY = '{updatedby}' ");
            sb.Append($"WHERE SHIPPING_ORDER_ID = '{orderId}';");

            if (param.UpdateStockup)
            {
                sb.Append("UPDATE SHIPPING_STOCKUP_DETAIL ");
                sb.Append($"SET STOCKUP_STATUS_SC = '{param.UpdatedStatus}', UPDATED_DATE = SYSDATE, UPDATED_BY = '{updatedby}' ");
                sb.Append($"WHERE SHIPPING_ORDER_ID = '{orderId}';");
            }

            sb.Append("UPDATE SHIPPING_PROCESS_LIST ");
            sb.Append("SET PROCESS_STATUS = 30, EXECUTE_B_DATE = SYSDATE, EXECUTE_E_DATE = SYSDATE ");
            // UpdatedStatus goes in unquoted here, unlike in the statements above. Process-list
            // rows at that step are marked 30, with begin and end dates both set to now.
            sb.Append($"WHERE ORDER_ID = '{orderId}' AND EXECUTE_OPSTEP_SC = {param.UpdatedStatus};");
            return ExecuteStringBuild(sb);
        }
        #region 增值业务

        /// <summary>
        /// 增值服务分配数量和状态
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="allocatedQty"></param>
        /// <returns></returns>
        public int VasAllocateUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal allocatedQty)
        {
            //更新原库存的分配数量和状态，保证数量大于等于头信息上指定的数量
            string sql = string.Format(@"UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_ALLOCATED_QTY=VAS_ALLOCATED_QTY+{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_QTY >=VAS_ALLOCATED_QTY + {1}",
                                   vas_order_detail.VAS_STATUS_SC,
                                   allocatedQty,
                                   StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID),
                                   vas_order_detail.LINE_ID);
            // The guard keeps VAS_ALLOCATED_QTY within VAS_QTY. Allocate, pick and finish form a
            // chain, and each of the later steps below has an undo that moves the amount back.
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 拣货确认，更新增值服务已拣选数量和增值数量
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Moves pickQty from allocated to picked, guarded so the allocated amount can't go
            // negative.
            string sql = string.Format(@"UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_ALLOCATED_QTY=VAS_ALLOCATED_QTY-{1},VAS_PICKED_QTY=VAS_PICKED_QTY+{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_ALLOCATED_QTY >= {1} ",
                                   vas_order_detail.VAS_STATUS_SC,
                                   pickQty,
                                   StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID),
                                   vas_order_detail.LINE_ID);
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 取消拣货，更新增值服务已拣选数量和增值数量
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasCancelPickUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Reverse of the pick: pickQty moves from picked back to allocated, and only while
            // VAS_PICKED_QTY covers it.
            string sql = string.Format(@"UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_ALLOCATED_QTY=VAS_ALLOCATED_QTY+{1},VAS_PICKED_QTY=VAS_PICKED_QTY-{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_PICKED_QTY >= {1} ",
                                                       vas_order_detail.VAS_STATUS_SC,
                                                       pickQty,
                                                       StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID),
                                                       vas_order_detail.LINE_ID);
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 增值服务确认完成，更新增值数量和已增值数量
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Moves pickQty from picked to VASED_QTY, guarded so the picked amount can't go
            // negative.
            string sql = string.Format(@"UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_PICKED_QTY=VAS_PICKED_QTY - {1},VASED_QTY=VASED_QTY +{1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VAS_PICKED_QTY >= {1} ",
                                   vas_order_detail.VAS_STATUS_SC,
                                   pickQty,
                                   StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID),
                                   vas_order_detail.LINE_ID);
            return _crud.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 增值服务取消确认完成，更新增值完成数量和增值数量
        /// </summary>
        /// <param name="vas_order_detail"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        public int VasCancelFinishConfirmUpdateVasOrderDetail(vas_order_detail vas_order_detail, decimal pickQty)
        {
            // Undoes the finish by moving pickQty from VASED_QTY back to picked, only while
            // VASED_QTY covers it.
            string sql = string.Format(@"UPDATE VAS_ORDER_DETAIL SET VAS_STATUS_SC='{0}',VAS_PICKED_QTY=VAS_PICKED_QTY + {1},VASED_QTY=VASED_QTY - {1} where VAS_ORDER_ID='{2}' AND LINE_ID='{3}' AND VASED_QTY >= {1} ",
                                   vas_order_detail.VAS_STATUS_SC,
                                   pickQty,
                                   StringUtil.ReplaceSQLInject(vas_order_detail.VAS_ORDER_ID),
                                   vas_order_detail.LINE_ID);
            return _crud.ExecuteSqlCommand(sql);
        }
        #endregion

        /// <summary>
        /// 执行String.Builder中的批量Sql语句
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        public int ExecuteStringBuild(StringBuilder sb)
        {
            // An empty builder returns 0 without touching the database.
            if (sb.Length == 0)
            {
                return 0;
            }
            int result = 0;
            // Splitting on ';' requires every queued statement to be separated by ';' and to
            // contain none of its own. Trailing or doubled separators produce empty pieces, which
            // the check below skips.
            string[] strArray = sb.ToString().Split(';');

            foreach (string sqlStr in strArray)
            {
                if (!string.IsNullOrEmpty(sqlStr))
                {
                    result += _crud.ExecuteSqlCommand(sqlStr);
                }
            }

            return result;
        }
    }
}
