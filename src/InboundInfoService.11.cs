/*
 * Records one inspection entry for a single QC line and returns an empty string on success or the
 * error text otherwise. Under a lock keyed by the QC order id, it validates the quantities and
 * inserts up to three history rows: OK, damaged and skipped. It then updates the line's counters,
 * logs a receipt operation and commits everything through one unit of work. On failure it resets
 * the unit of work and logs the operation with a failure key. In both cases it then recomputes the
 * order's QC status and sends decline messages.
 */
using Dapper;
using Quantum.Applications.RemoteServices.IRun.Core.DTO;
using Quantum.Applications.Repositories;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.IModel;
using Quantum.FrameWorkCore.DBExtend;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExpressionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Models;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.RmtLoginServer.DTO.RmtLogin;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Modal;
using SCM.WMS7.DTO.Modal.Common;
using SCM.WMS7.DTO.RmtLogin;
using SCM.WMS7.DTO.TTS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using SCM.WMS7.Service.ExpressionEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.TTS;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading;
using wmsRule.CaculateCenter;


namespace SCM.WMS7.Service {
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IInboundInfoService
    {
        /// <summary>
        /// 保存质检明细信息
        /// </summary>
        /// <param name="id">质检单号</param>
        /// <param name="lineid">行号</param>
        /// <param name="goodqty">OK 数量</param>
        /// <param name="damageqty">NG 数量</param>
        /// <param name="damagereason">NG 原因</param>
        /// <param name="remark">备注</param>
        public string QcDetailHistorySave(string id, string lineid, string goodqty, string damageqty, string IS_SKIP_QC, string damagereason, string remark, WHConfigQueryDTO wh=null, UDFSettingDTO udf=null)
        {
            // The work context decides which warehouse's repositories and services are resolved. A
            // supplied warehouse config selects that warehouse; otherwise the default container is
            // used.
            IWmsWorkContext unity = null;
            if (wh == null)
                unity = UnityTool.GetUnityContainer();
            else
                unity = UnityTool.GetUnityContainer(wh);

            string msg = string.Empty;

            decimal timeout = decimal.MinusOne;
            decimal.TryParse(lineid, out timeout);

            // The lock is taken per QC order id, not per line, so concurrent saves on any line of
            // the same order are serialized. The using block keeps it for the whole body,
            // including the status update and messages after the commit.
            using (var lockObj = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("QcDetailHistory", id, timeout))
            {
                // The warehouse id is set on the lock before Lock is called, so the lock is scoped
                // to this warehouse.
                lockObj.SetWhId(unity.GetWhGid());
                lockObj.Lock();

                var qcCrud = unity.Resolve<CrudRepository<qc>>();

                var qcDetailCrud = unity.Resolve<CrudRepository<qc_detail>>();
                var ownerCrud = unity.Resolve<CrudRepository<owner>>();
                var skuRuleCrud = unity.Resolve<CrudRepository<sku_rule>>();
                var qcRuleCrud = unity.Resolve<CrudRepository<qc_rule_detail>>();
                var receiptDetailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
                var qcDetailHistoryCrud = unity.Resolve<CrudRepository<qc_detail_history>>();
                var receiptProcessCrud = unity.Resolve<CrudRepository<receipt_process>>();
                var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                var inboundFunction = unity.Resolve<InboundFunction>();
                // All repository writes below go through this unit of work. They are committed
                // together at the end of the try, or Reset in the catch.
                var unitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                var InboundCommon = unity.Resolve<InboundCommonMethod>();

                // Session id and user are read here on the request thread because the background
                // event-log tasks below capture them instead of reading the context themselves.
                string userssid = UserContext.GetUserSessionID();
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

                string history_guids = string.Empty;

                // Declared outside the try so that the catch block and the message section after
                // it can still reach the line's RECEIPT_ID, QC_ID and LINE_ID.
                qc_detail qc_detail_org = null;

                // The order is loaded once; its EXTERNAL_RECEIPT_ID is copied into every history
                // row written below.
                var qcOrder = qcCrud.GetByID(id);

                // Holds the damaged quantity in base units from this save. It stays 0 unless a
                // damage row is written, and it decides whether a receipt decline message is
                // pushed after the commit.
                decimal gc = 0;

                try
                {
                    // Runs inside the try, so an exception it raises is returned as the message
                    // and nothing is written.
                    CheckPrecQcLock(id, unity);
                    // The line is fetched by the composite key of order id and numeric line id. A
                    // non-numeric lineid makes Convert throw, and that lands in the catch.
                    qc_detail qc_detail = qc_detail_org = qcDetailCrud.GetByID(id, Convert.ToDecimal(lineid));

                    // A completed line is rejected with a formatted message. Returning here skips
                    // the status update and messages further down.
                    if (qc_detail.QC_STATUS_SC == QcStatus.Complete)
                    {
                        return string.Format("{0}-{1}," + Quantum.FrameWorkCore.WebUI.C.R(@"InboundInfoService_000263"), id, lineid);
                    }

                    if (!string.IsNullOrEmpty(damageqty))
                    {
                        // Quantities arrive in packs and are compared in base units, damage ×
                        // PACK_QTY. Example: PACK_QTY 12 and 2 damaged gives 24, which exceeds a
                        // QC_QTY of 20.
                        if (qc_detail.QC_QTY < Convert.ToDecimal(damageqty) * qc_detail.PACK_QTY)
                        {
                            var rp = receiptProcessCrud.GetByID(id);
                            if (rp != null)
                            {
                                // Excess damage is refused only when the receipt process has
                                // pre-receipt QC or receipt QC switched on. With no process row,
                                // or both flags off, the save goes on.
                                if (rp.IS_RECEIPT_PREQC == "Y" || rp.IS_RECEIPT_QC == "Y")
                                {
                                    return Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000277");
                                }
                            }
                        }

                    }

                    decimal gc_ea = 0;
                    decimal dm_ea = 0;

                    // TryParse leaves 0 for empty or unparsable text. Non-empty invalid text still
                    // throws later at Convert.ToDecimal and is caught below.
                    decimal.TryParse(goodqty, out gc_ea);
                    decimal.TryParse(damageqty, out dm_ea);

                    // The packs from this save, converted to base units, are combined by
                    // GetDecPlus with what is already inspected (QCD_QTY) and the skip quantity.
                    // The result is checked against the expected quantity before anything is
                    // written.
                    decimal processed_qty = CommonMethod.GetDecPlus(gc_ea * qc_detail.PACK_QTY, dm_ea * qc_detail.PACK_QTY, qc_detail.QCD_QTY, qc_detail.QC_SKIP_QTY);

                    if (processed_qty > qc_detail.EXPECTED_QTY)
                    {
                        return Quantum.FrameWorkCore.WebUI.C.R(@"货品" + qc_detail.SKU_ID + @"的已质检数量超过预期量,请检查!");
                    }

                    //检查货品是否可用.
                    CheckSkuStatesEnabel(new List<string>() { qc_detail.SKU_ID }, qc_detail.OWNER_ID);

                    // An empty quantity counts as 0, like a null one, and writes no history row.
                    if (!string.IsNullOrEmpty(goodqty) && Convert.ToDecimal(goodqty) > 0)
                    {
                        var history = new qc_detail_history();
                        // Each history row starts as a copy of the line. The TO_* fields then
                        // mirror the source location, lot, LPN and case, so the row records an
                        // in-place result, not a move.
                        history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qc_detail);
                        history.GUID = Guid.NewGuid().ToString("N");
                        history.QC_LINE_ID = qc_detail.LINE_ID;
                        history.STATUS_SC = QcStatus.Processing;
                        history.TO_CASE_ID = history.CASE_ID;
                        history.TO_KEY_LOT = history.KEY_LOT;
                        history.TO_LOC = history.LOC;
                        history.TO_LOT = history.LOT;
                        history.TO_LPN_ID = history.LPN_ID;
                        history.IS_SKIP_QC = "N";
                        history.QC_BY = user.UserID;
                        history.QC_DATE = DateTime.Now;
                        history.QC_RESULT_SC = "OK";
                        // The stored quantity is in base units: packs entered × PACK_QTY.
                        history.QC_QTY = Convert.ToDecimal(goodqty) * qc_detail.PACK_QTY;
                        history.REMARK = remark;
                        history.EXTERNAL_RECEIPT_ID = qcOrder.EXTERNAL_RECEIPT_ID;
                        history.QC_HISTORY_FROM = "10";
                        // The creation fields are cleared before ConvertNULL and AutoFillModelData
                        // run on the row.
                        history.CREATED_BY = null;
                        history.CREATED_DATE = null;

                        CommonMethod.ConvertNULL<qc_detail_history>(history, true);
                        AutoFillModelData(history);

                        // CheckQty validates the row before insert. If it throws, the whole save
                        // is reset through the catch.
                        CommonMethod.CheckQty(history);
                        // User-defined fields are applied to OK and damage rows only; the skip row
                        // further down does not receive them.
                        if (udf != null)
                        {
                            SCM.WMS7.DTO.AutoMapper.Extend(history, udf);
                        }
                        qcDetailHistoryCrud.Insert(history);
                        QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();
                        CommonMethod.MapData(history, messageObj);
                        inboundFunction.FullMessageInfo(unity, messageObj, user.TTID);
                        // The event log is written on a scoped background task, so its cost and
                        // any failure stay outside this save's result.
                        ScopedTask.Run((taskUnity) =>
                        {
                            MessageTool.SaveEventLog("WMS",
                            Quantum.FrameWorkCore.WebUI.C.R(@"质检结果创建"),
                            JsonConvert.JsonSerializer(messageObj),
                            user, userssid);
                        });

                        history_guids += history.GUID + ",";

                        // The line's GOOD_QTY grows by the base-unit quantity just recorded.
                        qc_detail.GOOD_QTY = qc_detail.GOOD_QTY + history.QC_QTY;
                    }

                    if (!string.IsNullOrEmpty(damageqty) && Convert.ToDecimal(damageqty) > 0)
                    {
                        var history = new qc_detail_history();
                        history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qc_detail);
                        history.GUID = Guid.NewGuid().ToString("N");
                        history.QC_LINE_ID = qc_detail.LINE_ID;
                        history.STATUS_SC = QcStatus.Processing;
                        history.TO_CASE_ID = history.CASE_ID;
                        history.TO_KEY_LOT = history.KEY_LOT;
                        history.TO_LOC = history.LOC;
                        history.TO_LOT = history.LOT;
                        history.TO_LPN_ID = history.LPN_ID;
                        history.IS_SKIP_QC = "N";
                        history.QC_BY = user.UserID;
                        history.QC_DATE = DateTime.Now;
                        history.QC_RESULT_SC = "DAMAGE";
                        history.QC_QTY = Convert.ToDecimal(damageqty) * qc_detail.PACK_QTY;
                        history.DAMAGE_REASON_SC = damagereason;
                        history.REMARK = remark;
                        history.EXTERNAL_RECEIPT_ID = qcOrder.EXTERNAL_RECEIPT_ID;
                        history.QC_HISTORY_FROM = "10";
                        history.CREATED_BY = null;
                        history.CREATED_DATE = null;

                        CommonMethod.ConvertNULL<qc_detail_history>(history, true);
                        AutoFillModelData(history);

                        CommonMethod.CheckQty(history);

                        if (udf != null)
                        {
                            SCM.WMS7.DTO.AutoMapper.Extend(history, udf);
                        }
                        qcDetailHistoryCrud.Insert(history);
                        QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();
                        CommonMethod.MapData(history, messageObj);
                        inboundFunction.FullMessageInfo(unity, messageObj, user.TTID);
                        ScopedTask.Run((taskUnity) =>
                        {
                            MessageTool.SaveEventLog("WMS",
                            Quantum.FrameWorkCore.WebUI.C.R("质检结果创建"),
                            JsonConvert.JsonSerializer(messageObj),
                            user, userssid);
                        });

                        history_guids += history.GUID + ",";

                        // The line's DAMAGE_QTY grows by the base-unit quantity just recorded.
                        qc_detail.DAMAGE_QTY = qc_detail.DAMAGE_QTY + history.QC_QTY;

                        gc = history.QC_QTY.GetValueOrDefault();

                        // An optional extra step runs on each damage history row; when none is
                        // set, nothing happens.
                        qcHistorySaveAdditionalProcess?.Exceute(history);
                    }

                    // Only an exact, case-sensitive "Y" writes a skip row.
                    if (IS_SKIP_QC.Equals("Y"))
                    {
                        // Only the skip quantity not yet recorded (QC_SKIP_QTY − QCD_SKIP_QTY) is
                        // written, so repeated skip requests add nothing once the two are equal.
                        if (qc_detail.QC_SKIP_QTY - qc_detail.QCD_SKIP_QTY > 0)
                        {
                            var history = new qc_detail_history();
                            history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qc_detail);
                            history.GUID = Guid.NewGuid().ToString("N");
                            history.QC_LINE_ID = qc_detail.LINE_ID;
                            history.STATUS_SC = QcStatus.Processing;
                            history.TO_CASE_ID = history.CASE_ID;
                            history.TO_KEY_LOT = history.KEY_LOT;
                            history.TO_LOC = history.LOC;
                            history.TO_LOT = history.LOT;
                            history.TO_LPN_ID = history.LPN_ID;
                            history.IS_SKIP_QC = "Y";
                            history.QC_BY = user.UserID;
                            history.QC_DATE = DateTime.Now;
                            history.QC_RESULT_SC = "OK";
                            history.QC_QTY = qc_detail.QC_SKIP_QTY - qc_detail.QCD_SKIP_QTY;
                            history.REMARK = remark;
                            history.EXTERNAL_RECEIPT_ID = qcOrder.EXTERNAL_RECEIPT_ID;
                            history.QC_HISTORY_FROM = "10";
                            history.CREATED_BY = null;
                            history.CREATED_DATE = null;

                            // No udf extension is applied to this row.
                            CommonMethod.ConvertNULL<qc_detail_history>(history, true);
                            AutoFillModelData(history);

                            CommonMethod.CheckQty(history);

                            qcDetailHistoryCrud.Insert(history);
                            QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();
                            CommonMethod.MapData(history, messageObj);
                            inboundFunction.FullMessageInfo(unity, messageObj, user.TTID);
                            ScopedTask.Run((taskUnity) =>
                            {
                                MessageTool.SaveEventLog("WMS",
                                Quantum.FrameWorkCore.WebUI.C.R(@"质检结果创建"),
                                JsonConvert.JsonSerializer(messageObj),
                                user, userssid);
                            });

                            history_guids += history.GUID + ",";

                            // After this line, QCD_SKIP_QTY equals QC_SKIP_QTY.
                            qc_detail.QCD_SKIP_QTY = qc_detail.QCD_SKIP_QTY + (qc_detail.QC_SKIP_QTY - qc_detail.QCD_SKIP_QTY);

                            // GOOD_SKIP_QTY gains only the quantity of this skip row, and GOOD_QTY
                            // gains nothing. Example: skip 10, done 4 gives a history row of 6,
                            // and GOOD_SKIP_QTY increases by 6.
                            qc_detail.GOOD_SKIP_QTY = qc_detail.GOOD_SKIP_QTY + history.QC_QTY;
                        }
                    }

                    // The pre-save inspected quantity is kept so that the surplus calculation
                    // below can count only what this save adds.
                    var qcd_before = qc_detail.QCD_QTY;
                    // Only OK and damaged packs count toward QCD_QTY; the skip row is tracked
                    // separately in QCD_SKIP_QTY.
                    qc_detail.QCD_QTY = qc_detail.QCD_QTY + (gc_ea + dm_ea) * qc_detail.PACK_QTY;

                    // When inspection exceeds the line's QC quantity, the surplus added by this
                    // save is taken from the skip quantity. Example: QC_QTY 10 and QCD_QTY going
                    // from 0 to 12 reduce QC_SKIP_QTY by 2. It is floored at 0.
                    if (qc_detail.QC_QTY < qc_detail.QCD_QTY)
                    {
                        // The subtrahend is QCD_QTY minus the larger of QC_QTY and the old
                        // QCD_QTY. Example: QC_QTY 10, before 12, now 15 takes 3 from the skip
                        // quantity, not 5.
                        qc_detail.QC_SKIP_QTY = qc_detail.QC_SKIP_QTY - (qc_detail.QCD_QTY - (qc_detail.QC_QTY < qcd_before ? qcd_before : qc_detail.QC_QTY));

                        if (qc_detail.QC_SKIP_QTY < 0)
                        {
                            qc_detail.QC_SKIP_QTY = 0;
                        }
                    }

                    // The line is left Processing even when fully inspected. The final status is
                    // worked out by UpdateQcStatus after the commit.
                    qc_detail.QC_STATUS_SC = QcStatus.Processing;

                    qcDetailCrud.Update(qc_detail);

                    // The receipt operation is logged with a null last argument on success; the
                    // catch logs the same operation with a failure key instead.
                    ReceiptOperationNew(qc_detail.RECEIPT_ID, "InboundInfoService_000210", string.Empty, "QC_ENTRY", wh, null);

                    // Commit(true) persists the history inserts, the line update and the operation
                    // log together.
                    unitOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // Reset runs before the failure is logged, so that log call starts from a
                    // reset unit of work.
                    unitOfWork.Reset();
                    // The failure operation can only be logged once the line has been loaded,
                    // because it needs the line's RECEIPT_ID.
                    if (qc_detail_org != null)
                        ReceiptOperationNew(qc_detail_org.RECEIPT_ID, "InboundInfoService_000210", string.Empty, "QC_ENTRY", wh, "BaseInfoService_000216");
                    // The exception text becomes the return value. Validation returns earlier in
                    // the try never reach this point.
                    msg += ex.Message;
                }

                // Runs after both success and failure and sits outside any try, so an exception
                // here leaves the method.
                string unity_msg = inboundFunction.UpdateQcStatus(id, null, false, true);

                // The status message is appended unless it equals the current message; when both
                // are empty the result stays empty.
                if (msg != unity_msg)
                {
                    msg += unity_msg;
                }

                try
                {
                    // The receipt decline message is built with the damaged base quantity and is
                    // pushed, then sent.
                    if (gc > 0)
                    {
                        ReceiptDetailDeclineMessage dm = new ReceiptDetailDeclineMessage(unity);
                        dm.SetQcData(qc_detail_org.QC_ID, qc_detail_org.LINE_ID, gc);
                        dm.Push();
                        dm.Send();
                    }

                    // The QC decline message is sent on every path that gets this far, whether or
                    // not anything was damaged.
                    QcDetailDeclineMessage qm = new QcDetailDeclineMessage(unity);
                    qm.SetQcData(qc_detail_org.QC_ID, qc_detail_org.LINE_ID);
                    qm.Send();
                }
                catch (Exception ex)
                {
                    // Messaging errors are only logged at debug level and do not change the
                    // returned message.
                    LogEx.LogDebug(ex.Message);
                }
            }

            // An empty string means the entry was saved and the status updated without error.
            return msg;
        }
    }
}
