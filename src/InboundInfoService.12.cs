/*
 * Records one quality-check entry against a single QC line: good, damaged, concession and skip
 * quantities each become their own history row, and the line's running totals change with them.
 * QcDetailConcessionSave gets its repositories and unit of work from the container and checks the
 * line. It then inserts the rows, updates QCD_QTY and the skip allowance, and commits once. After
 * that, whether the save worked or failed, it writes an operation record, refreshes the QC status
 * and sends decline messages. Errors from the main block come back as text in the returned string.
 * SetPtOptions just replaces the stored options.
 */
using SCM.WMS7.DTO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.ModelToEntity;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SessionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Exceptions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.LinqExpand;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using SCM.WMS7.Service.Core;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SerialNumberRule;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

#nullable disable

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        public string QcDetailConcessionSave(string id, string lineid, string goodqty, string damageqty,
            string IS_SKIP_QC, string damagereason, string remark, string concessionQty, string concessionReason)
        {
            // The user and session id are read here, up front, so the background event-log lambdas
            // below use these captured values rather than reading the user context themselves.
            var wh = UnityTool.GetUnityContainer();
            var qcRepo = wh.Resolve<CrudRepository<qc>>();
            var qcDetailRepo = wh.Resolve<CrudRepository<qc_detail>>();
            var ownerRepo = wh.Resolve<CrudRepository<owner>>();
            var skuRuleRepo = wh.Resolve<CrudRepository<sku_rule>>();
            var qcRuleDetailRepo = wh.Resolve<CrudRepository<qc_rule_detail>>();
            var receiptDetailRepo = wh.Resolve<CrudRepository<receipt_detail>>();
            var qcDetailHistoryRepo = wh.Resolve<CrudRepository<qc_detail_history>>();
            var receiptProcessRepo = wh.Resolve<CrudRepository<receipt_process>>();
            var IB = wh.Resolve<InboundCommonMethod>();
            var inboundFuc = wh.Resolve<InboundFunction>();
            var unitOfWork = wh.Resolve<UnitOfWork<scmwmsContext>>();
            var userssid = UserContext.GetUserSessionID();
            var user = UserContext.GetLoginUser();

            string guids = string.Empty;
            string result = string.Empty;
            qc_detail qcDetail = null;
            // This is loaded outside the try, so an exception here goes to the caller and not into
            // the result string. Each history row copies EXTERNAL_RECEIPT_ID from this header.
            qc qcModel = qcRepo.GetByID(id);
            decimal declineQty = 0;

            try
            {
                // This runs before the line is read. If it throws, the catch below sees qcDetail
                // still null, so no failure operation record is written.
                CheckPrecQcLock(id, wh);
              

                qcDetail = qcDetailRepo.GetByID(id, Convert.ToDecimal(lineid));
               
                // A completed line returns "id-lineid," plus the resource text before anything is
                // written or committed.
                if (qcDetail.QC_STATUS_SC == QcStatus.Complete)
                {
                    return string.Format("{0}-{1}," + Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000263"), id, lineid);
                }

                if (!string.IsNullOrEmpty(damageqty))
                {
                    // damageqty is a pack count and QC_QTY is in units. With QC_QTY 24, damageqty
                    // 3 and PACK_QTY 12, 36 > 24, so the save is refused if the receipt process
                    // has either QC flag set to "Y".
                    if (qcDetail.QC_QTY < Convert.ToDecimal(damageqty) * qcDetail.PACK_QTY)
                    {
                        var receiptProcess = receiptProcessRepo.GetByID(id);
                        if (receiptProcess != null)
                        {

                            if (receiptProcess.IS_RECEIPT_PREQC == "Y" || receiptProcess.IS_RECEIPT_QC == "Y")
                            {
                                return Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000277");
                            }
                        }
                    }
                }

                // This check runs before any history row is inserted, so a rejected SKU leaves
                // nothing to commit.
                CheckSkuStatesEnabel(new List<string>() { qcDetail.SKU_ID }, qcDetail.OWNER_ID);

                if (Convert.ToDecimal(goodqty) > 0)
                {
                    var newQcDetail = new qc_detail_history();

                    // The history row starts as a mapped copy of the current line. Each TO_ field
                    // is set equal to its source field, so the row records no move of stock.
                    newQcDetail = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qcDetail);
                    newQcDetail.GUID = Guid.NewGuid().ToString("N");
                    newQcDetail.STATUS_SC = QcStatus.Processing;

                    newQcDetail.TO_CASE_ID = newQcDetail.CASE_ID;
                    newQcDetail.TO_KEY_LOT = newQcDetail.KEY_LOT;
                    newQcDetail.TO_LOC = newQcDetail.LOC;
                    newQcDetail.TO_LOT = newQcDetail.LOT;
                    newQcDetail.TO_LPN_ID = newQcDetail.LPN_ID;

                    newQcDetail.IS_SKIP_QC = "N";
                    newQcDetail.QC_BY = user.UserID;
                    newQcDetail.QC_DATE = DateTime.Now;


                    newQcDetail.QC_RESULT_SC = "OK";
                    // Entered counts are packs and are turned into units here. For example,
                    // goodqty "3" with PACK_QTY 12 gives QC_QTY 36.
                    newQcDetail.QC_QTY = Convert.ToDecimal(goodqty) * qcDetail.PACK_QTY;
                    newQcDetail.REMARK = remark;
                    newQcDetail.EXTERNAL_RECEIPT_ID = qcModel.EXTERNAL_RECEIPT_ID;
                    newQcDetail.QC_HISTORY_FROM = "10";

                    // The row goes through ConvertNULL, then AutoFillModelData, then CheckQty, in
                    // that order, and only then is inserted, so CheckQty sees the final QC_QTY.
                    CommonMethod.ConvertNULL(newQcDetail);

                    AutoFillModelData(newQcDetail);

                    //检查QTY安全錯誤
                    CommonMethod.CheckQty(newQcDetail);

                    qcDetailHistoryRepo.Insert(newQcDetail);

                    QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();

                    CommonMethod.MapData(newQcDetail, messageObj);


                    // Fills messageObj using the tenant id. It must finish before the event-log
                    // lambda serializes messageObj.
                    inboundFuc.FullMessageInfo(wh, messageObj, user.TTID);
                    //异步线程
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("质检结果创建"), JsonConvert.JsonSerializer(messageObj), user, userssid);
                    });

                    // guids builds a comma-separated list of every history row written in this
                    // call.
                    guids += newQcDetail.GUID + ",";
                    qcDetail.GOOD_QTY = newQcDetail.QC_QTY + qcDetail.GOOD_QTY;
                }

                // A null damageqty converts to 0, so this block is skipped; the earlier size check
                // also ignores null or empty values.
                if (Convert.ToDecimal(damageqty) > 0)
                {
                    var newQcDetail = new qc_detail_history();

                    newQcDetail = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qcDetail);
                    newQcDetail.GUID = Guid.NewGuid().ToString("N");
                    newQcDetail.STATUS_SC = QcStatus.Processing;

                    newQcDetail.TO_CASE_ID = newQcDetail.CASE_ID;
                    newQcDetail.TO_KEY_LOT = newQcDetail.KEY_LOT;
                    newQcDetail.TO_LOC = newQcDetail.LOC;
                    newQcDetail.TO_LOT = newQcDetail.LOT;
                    newQcDetail.TO_LPN_ID = newQcDetail.LPN_ID;

                    newQcDetail.IS_SKIP_QC = "N";
                    newQcDetail.QC_BY = user.UserID;
                    newQcDetail.QC_DATE = DateTime.Now;


                    newQcDetail.QC_RESULT_SC = "DAMAGE";
                    newQcDetail.QC_QTY = Convert.ToDecimal(damageqty) * qcDetail.PACK_QTY;
                    newQcDetail.DAMAGE_REASON_SC = damagereason;
                    newQcDetail.REMARK = remark;
                    newQcDetail.EXTERNAL_RECEIPT_ID = qcModel.EXTERNAL_RECEIPT_ID;
                    newQcDetail.QC_HISTORY_FROM = "10";

                    CommonMethod.ConvertNULL(newQcDetail);

                    AutoFillModelData(newQcDetail);

                    //检查QTY安全錯誤
                    CommonMethod.CheckQty(newQcDetail);

                    qcDetailHistoryRepo.Insert(newQcDetail);

                    QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();

                    CommonMethod.MapData(newQcDetail, messageObj);


                    inboundFuc.FullMessageInfo(wh, messageObj, user.TTID);
                    //异步线程
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("质检结果创建"), JsonConvert.JsonSerializer(messageObj), user, userssid);
                    });

                    guids += newQcDetail.GUID + ",";
                    qcDetail.DAMAGE_QTY = qcDetail.DAMAGE_QTY + newQcDetail.QC_QTY;
                    // This is the only place declineQty is set, so the receipt-detail decline
                    // message further down is sent only when damaged units were recorded.
                    declineQty = newQcDetail.QC_QTY.GetValueOrDefault();
                }

                if (Convert.ToDecimal(concessionQty) > 0)
                {
                    var newQcDetail = new qc_detail_history();

                    // This mapping comes after the good and damage blocks have changed qcDetail,
                    // so the copy carries their updated GOOD_QTY and DAMAGE_QTY totals.
                    newQcDetail = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qcDetail);
                    newQcDetail.GUID = Guid.NewGuid().ToString("N");
                    newQcDetail.STATUS_SC = QcStatus.Processing;

                    newQcDetail.TO_CASE_ID = newQcDetail.CASE_ID;
                    newQcDetail.TO_KEY_LOT = newQcDetail.KEY_LOT;
                    newQcDetail.TO_LOC = newQcDetail.LOC;
                    newQcDetail.TO_LOT = newQcDetail.LOT;
                    newQcDetail.TO_LPN_ID = newQcDetail.LPN_ID;

                    newQcDetail.IS_SKIP_QC = "N";
                    newQcDetail.QC_BY = user.UserID;
                    newQcDetail.QC_DATE = DateTime.Now;


                    // A concession row is marked "OK" like a good row and carries
                    // CONCESSION_REASON. Its units are also added to GOOD_QTY.
                    newQcDetail.QC_RESULT_SC = "OK";
                    newQcDetail.QC_QTY = Convert.ToDecimal(concessionQty) * qcDetail.PACK_QTY;
                    newQcDetail.REMARK = remark;
                    newQcDetail.EXTERNAL_RECEIPT_ID = qcModel.EXTERNAL_RECEIPT_ID;
                    newQcDetail.QC_HISTORY_FROM = "10";
                    newQcDetail.CONCESSION_REASON = concessionReason;
                    CommonMethod.ConvertNULL(newQcDetail);

                    AutoFillModelData(newQcDetail);

                    //检查QTY安全錯誤
                    CommonMethod.CheckQty(newQcDetail);

                    qcDetailHistoryRepo.Insert(newQcDetail);

                    QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();

                    CommonMethod.MapData(newQcDetail, messageObj);


                    inboundFuc.FullMessageInfo(wh, messageObj, user.TTID);
                    //异步线程
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("质检结果创建"), JsonConvert.JsonSerializer(messageObj), user, userssid);
                    });

                    guids += newQcDetail.GUID + ",";
                    qcDetail.GOOD_QTY = qcDetail.GOOD_QTY + newQcDetail.QC_QTY;
                }


                if (IS_SKIP_QC.Equals("Y"))
                {

                    // The skip row takes the remaining allowance in units, not multiplied by
                    // PACK_QTY. If either value is null, _qty is null, the > 0 test is false, and
                    // no row is written.
                    decimal? _qty = qcDetail.QC_SKIP_QTY - qcDetail.QCD_SKIP_QTY;

                    if(_qty > 0)
                    {
                        var newQcDetail = new qc_detail_history();

                        newQcDetail = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qcDetail);
                        newQcDetail.GUID = Guid.NewGuid().ToString("N");
                        newQcDetail.STATUS_SC = QcStatus.Processing;

                        newQcDetail.TO_CASE_ID = newQcDetail.CASE_ID;
                        newQcDetail.TO_KEY_LOT = newQcDetail.KEY_LOT;
                        newQcDetail.TO_LOC = newQcDetail.LOC;
                        newQcDetail.TO_LOT = newQcDetail.LOT;
                        newQcDetail.TO_LPN_ID = newQcDetail.LPN_ID;

                        newQcDetail.IS_SKIP_QC = "Y";
                        newQcDetail.QC_BY = user.UserID;
                        newQcDetail.QC_DATE = DateTime.Now;


                        newQcDetail.QC_RESULT_SC = "OK";
                        // With QC_SKIP_QTY 10 and QCD_SKIP_QTY 4, this row is 6 units, and
                        // GOOD_SKIP_QTY and GOOD_QTY each rise by 6.
                        newQcDetail.QC_QTY = qcDetail.QC_SKIP_QTY - qcDetail.QCD_SKIP_QTY;
                        newQcDetail.REMARK = remark;
                        newQcDetail.EXTERNAL_RECEIPT_ID = qcModel.EXTERNAL_RECEIPT_ID;
                        newQcDetail.QC_HISTORY_FROM = "10";

                        CommonMethod.ConvertNULL(newQcDetail);

                        AutoFillModelData(newQcDetail);

                        //检查QTY安全錯誤
                        CommonMethod.CheckQty(newQcDetail);

                        qcDetailHistoryRepo.Insert(newQcDetail);

                        QcDetailHistoryEditDTO messageObj = new QcDetailHistoryEditDTO();

                        CommonMethod.MapData(newQcDetail, messageObj);


                        inboundFuc.FullMessageInfo(wh, messageObj, user.TTID);
                        //异步线程
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("质检结果创建"), JsonConvert.JsonSerializer(messageObj), user, userssid);
                        });

                        guids += newQcDetail.GUID + ",";
                        // After this line QCD_SKIP_QTY equals QC_SKIP_QTY. The line below adds
                        // only the quantity of this skip row.
                        qcDetail.QCD_SKIP_QTY = qcDetail.QCD_SKIP_QTY + (qcDetail.QC_SKIP_QTY - qcDetail.QCD_SKIP_QTY);
                        qcDetail.GOOD_SKIP_QTY = qcDetail.GOOD_SKIP_QTY + newQcDetail.QC_QTY;
                        qcDetail.GOOD_QTY = qcDetail.GOOD_QTY + (newQcDetail.QC_QTY);
                    }
                   
                }

                var qcdBefore = qcDetail.QCD_QTY;
                // Only good, damage and concession packs count toward QCD_QTY; skip rows do not.
                // For example, 2 good, 1 damage and 1 concession with PACK_QTY 6 add 24 units.
                qcDetail.QCD_QTY = qcDetail.QCD_QTY + ((Convert.ToDecimal(goodqty) + Convert.ToDecimal(damageqty))*qcDetail.PACK_QTY + Convert.ToDecimal(concessionQty) * qcDetail.PACK_QTY);
                // If the inspected total goes past QC_QTY, the excess added by this save comes off
                // the skip allowance. With QC_QTY 40, QCD_QTY going from 0 to 48 and QC_SKIP_QTY
                // 10, the allowance becomes 10 - 8 = 2. If the excess is larger than the
                // allowance, it is clamped to 0.
                if (qcDetail.QC_QTY < qcDetail.QCD_QTY)
                {
                    // If the line was already over QC_QTY before this save, only the new increase
                    // is charged. With QC_QTY 40, qcdBefore 44 and QCD_QTY 50, the charge is 50 -
                    // 44 = 6.
                    qcDetail.QC_SKIP_QTY = qcDetail.QC_SKIP_QTY - (qcDetail.QCD_QTY - (qcDetail.QC_QTY < qcdBefore ? qcdBefore : qcDetail.QC_QTY));

                    if(qcDetail.QC_SKIP_QTY < 0)
                    {
                        qcDetail.QC_SKIP_QTY = 0;
                    }
                }

               

                qcDetail.QC_STATUS_SC = QcStatus.Processing;

                // Commits the inserted history rows and the changed qcDetail fields through the
                // shared unit of work. Any throw above this line skips the commit and the success
                // record.
                unitOfWork.Commit();

                // Writes the success operation record after the commit. The catch writes the same
                // record with an extra resource key.
                ReceiptOperationNew(qcDetail.RECEIPT_ID, "InboundInfoService_000210", "QC_ENTRY", string.Empty,
                    CommonMethod.GetWh(wh));
            }
            catch (Exception ex)
            {
                if (qcDetail != null)
                {
                    ReceiptOperationNew(qcDetail.RECEIPT_ID, "InboundInfoService_000210", "QC_ENTRY", string.Empty,
                        CommonMethod.GetWh(wh),
                        "BaseInfoService_000216");
                }
                // The exception is not rethrown. Its message becomes the start of the returned
                // string, and the status refresh below still runs.
                result += ex.Message;
            }

            // This runs on both the success and failure paths, and whatever text it returns is
            // added to the result.
            result += inboundFuc.UpdateQcStatus(id);

            try
            {
                // The messages are sent after the save and the status refresh. Any exception here
                // is only logged at debug level and does not change the returned text.
                if (declineQty > 0)
                {
                    var rd = new ReceiptDetailDeclineMessage(wh);

                    rd.SetQcData(qcDetail.QC_ID, qcDetail.LINE_ID, declineQty);

                    // Push is called before Send for the receipt-detail message. The QC-detail
                    // message below is only sent.
                    rd.Push();
                    rd.Send();
                }

                var qcD = new QcDetailDeclineMessage(wh);

                qcD.SetQcData(qcDetail.QC_ID, qcDetail.LINE_ID);
                qcD.Send();
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Replaces the stored ptOptions with the given instance as is; the value is not checked,
        /// and null is stored too.
        /// </summary>
        public void SetPtOptions(PtOptions options)
        {
            ptOptions = options;
        }
    }
}
