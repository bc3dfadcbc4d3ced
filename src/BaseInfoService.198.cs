/*
 * Confirms quality-check quantities for inbound QC lines and returns the outcome as a serialized
 * WebApiResult string. QcConfirm loads the lines of one QC, narrows them by status, LPN, case,
 * item, lot and line id, and checks the requested good and damaged quantities against the
 * unconfirmed remainder. It then spreads good quantity and then damage quantity across the lines
 * inside one read-committed transaction, calling the inbound function once per line. After commit
 * it updates the QC status and passes the collected history on for follow-up QC or putaway.
 * ForQcConfirm runs QcConfirm for each request item and merges the failures into one result.
 */
using SCM.CloudApplicationFramework.Utility;
using SCM.CloudApplicationFramework.Utility.Factory;
using SCM.CloudApplicationFramework.Utility.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api.AmazonSpecialModel.AmazonModel;
using SCM.WMS7.DTO.Api.AmazonSpecialModel.FutilModel;
using SCM.WMS7.DTO.Api.AmazonSpecialModel.SmartWharehouseModel;
using SCM.WMS7.DTO.Api.TPA;
using SCM.WMS7.DTO.Api.WebBpo;
using SCM.WMS7.DTO.Authorize;
using SCM.WMS7.DTO.Branch;
using SCM.WMS7.DTO.CommonQueryModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Exchange;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report.JDRequestModel.Response;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Request.IBD;
using SCM.WMS7.DTO.Request.WPS;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.WebApiMode;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Branch;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.JDLog;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report.JDRequestModel.Request;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Yms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.AspNet;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheEx;
using Quantum.FrameWorkCore.ConfigEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enumeration;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Resource;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionFilterEx;
using Quantum.FrameWorkCore.HttpClient;
using Quantum.FrameWorkCore.HttpClient.Web;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.Page;
using Quantum.FrameWorkCore.WebUI;
using Quantum.JDWmsClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// QC确认(WMS)
        /// </summary>
        public string QcConfirm(string qcid, string skuid, string goodqty, string damageqty, string damagereason, string remark, string fromlpnid, string fromcaseid, LotAttributeDTO skulot, WHConfigQueryDTO wh, string iscompleteqc = "N", string qcresult = "Y", string lineid = "" )
        {
            WebApiResult result = new WebApiResult();
            // The repository, inbound function and unit of work used below are all resolved from
            // the container built for this warehouse configuration.
            var _context = UnityTool.GetUnityContainer(ref wh);


            CrudRepository<qc_detail> QcRepository = _context.Resolve<CrudRepository<qc_detail>>();
            InboundFunction inboundFunction = _context.Resolve<InboundFunction>();
            UnitOfWork<scmwmsContext> _WmsUnity = _context.Resolve<UnitOfWork<scmwmsContext>>();


            List<qc_detail> QcList = null;


            // Blank quantities become "0" so the later Convert.ToDecimal calls do not fail on
            // empty strings.
            if (goodqty == null||goodqty=="") { goodqty = "0"; }
            if (damageqty == null || damageqty == "") { damageqty = "0"; }


            // All lines of the QC are loaded first; if there are none, the call fails at once with
            // the not-found message.
            QcList = QcRepository.GetByQuery(q => q.QC_ID == qcid).ToList();


            if (QcList == null || QcList.Count == 0)
            {
                result.EXEC_RESULT = "N";
                result.ERROR_MSG =C.R("WebApiService_000066");
                return JsonConvert.JsonSerializer(result, false);
            }


            // The predicate starts from the QC status condition, and the LPN and case conditions
            // are added only when those ids are given.
            var where = CommonMethod.ScreenListWhere<qc_detail>(null, new List<object[]> { new object[] { "QC_STATUS_SC", QcStatus.Complete } });
            if (!string.IsNullOrEmpty(fromlpnid))
            {
                where = CommonMethod.ScreenListWhere(where, new List<object[]> { new object[] { "LPN_ID", fromlpnid } }, IsContains: false);
            }


            if (!string.IsNullOrEmpty(fromcaseid))
            {
                where = CommonMethod.ScreenListWhere(where, new List<object[]> { new object[] { "CASE_ID", fromcaseid } }, IsContains: false);
            }
            // The compiled predicate filters the list already loaded in memory; no further
            // database query is made here.
            QcList = QcList.Where(where.Compile()).ToList();
            List<string> lotList = new List<string>();
            string skuID = "";
            if (!string.IsNullOrEmpty(skuid) && QcList.Count > 0)
            {
                // The scanned item value is resolved to an item id within the owner of the first
                // remaining line, and that id is then added to the predicate.
                skuID = CommonMethod.GetSkuIDBySkuBarcode("QA", qcid, QcList.FirstOrDefault().OWNER_ID, skuid, wh: wh);
                where = CommonMethod.ScreenListWhere(where, new List<object[]> { new object[] { "SKU_ID", skuID } }, IsContains: false);
                // Lot filtering applies only when a lot model is passed and passes
                // CheckModelIsNull; if no lot matches, the call fails rather than confirming
                // nothing.
                if (skulot != null && CommonMethod.CheckModelIsNull(skulot))
                {
                    lotList = CommonMethod.GetLotListByLotAttribute(new List<string>() { skuID }, skulot, _context);
                    if (lotList.Count == 0)
                    {
                        result.EXEC_RESULT = "N";
                        result.ERROR_MSG = C.R("BaseInfoService_000034");
                        return JsonConvert.JsonSerializer(result, false);
                    }
                }
                // Lines are narrowed to the item, and further to lotList when a lot model was applied.
                QcList = QcList.Where(where.Compile()).ToList();
                if (lotList.Count > 0)
                    QcList = QcList.Where(w => lotList.Contains(w.LOT)).ToList();

            }
            if (!string.IsNullOrEmpty(lineid) )
            {
                // decimal.Parse throws on a non-numeric line id, and this happens outside the try
                // block, so the exception reaches the caller instead of a "N" result.
                QcList = QcList.Where(w => w.LINE_ID == decimal.Parse(lineid)).ToList();
            }
            // Completing a check overrides the quantities sent in: a pass makes good equal to the
            // open QC quantity minus the given damage, and a fail books the whole QC quantity as
            // damaged.
            if (iscompleteqc != null && iscompleteqc.Equals("Y"))
            {
                if (qcresult != null && qcresult.Equals("Y"))
                {
                   // This uses the open remainder, not the full QC quantity.
                   var QCQTY= QcList.Sum(s => s.QC_QTY - s.GOOD_QTY - s.DAMAGE_QTY);

                    // Example: open remainders of 6 and 4 with damageqty "3" give a sum of 10, so
                    // goodqty becomes "7".
                    goodqty = (QCQTY.Value-Convert.ToDecimal(damageqty)).ToString();
                }
                if (qcresult != null && qcresult.Equals("N"))
                {
                    // A fail uses the full QC quantity; if part of these lines was already
                    // confirmed, this total exceeds the open remainder and the check below rejects
                    // the call.
                    var QCQTY = QcList.Sum(s => s.QC_QTY);
                    damageqty =QCQTY.ToString();
                    goodqty ="0";
                }
            }

            List<SyncResult> syncResult = new List<SyncResult>();
            List<qc_detail_history> historyRecord = new List<qc_detail_history>();


            if (QcList != null && QcList.Count > 0)
            {
                // Example: an open remainder of 10 with good 7 and damage 4 gives 11, so the call
                // is rejected before any line is changed.
                var notConfirmQty =QcList.Sum(s => s.QC_QTY - s.GOOD_QTY - s.DAMAGE_QTY);
                decimal conQty = Convert.ToDecimal(string.IsNullOrEmpty(goodqty)?"0":goodqty) + Convert.ToDecimal(string.IsNullOrEmpty(damageqty) ? "0" : damageqty);
                if (conQty > notConfirmQty)
                {
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = C.R("WebApiService_000068");
                    return JsonConvert.JsonSerializer(result, false);
                }
                // The committed flag keeps the catch block from rolling back once the commit has
                // happened, so errors raised by the post-commit steps are reported without undoing
                // the confirmation.
                IDbContextTransaction transaction = _WmsUnity.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                bool committed = false;
                
                try
                 {
                     decimal goodQty = Convert.ToDecimal(string.IsNullOrEmpty(goodqty) ? "0" : goodqty);
                     decimal damaQty = Convert.ToDecimal(string.IsNullOrEmpty(damageqty) ? "0" : damageqty);
                     // Records whether any quantity was sent before the loop consumes goodQty and
                     // damaQty, so later lines can tell "never given" apart from "used up".
                     bool qtyGiven = goodQty > 0m || damaQty > 0;
                   
                     foreach (var qc in QcList)
                     {
                         // All changes are made on the object returned by MapData, which is then
                         // passed to the inbound function, rather than on the listed line itself.
                         qc_detail detailqc = CommonMethod.MapData<qc_detail, qc_detail>(qc, new qc_detail());
                         // When no quantities were given, every line is confirmed as fully good;
                         // once given quantities are used up, the remaining lines are skipped.
                         if (goodQty > 0m || damaQty > 0)
                         {
                             if (goodQty > 0m)
                             {
                                 // If the remaining good quantity covers this line's remainder
                                 // from GetDecReduce, the line takes that remainder and the rest
                                 // carries to the next line; otherwise the whole rest goes on this
                                 // line and goodQty drops to zero.
                                 if (goodQty >= CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY))
                                 {
                                     goodQty = CommonMethod.GetDecReduce(goodQty, CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY));
                                     detailqc.GOOD_QTY = detailqc.GOOD_QTY + CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY);
                                 }
                                 else
                                 {
                                     detailqc.GOOD_QTY = detailqc.GOOD_QTY + goodQty;
                                     goodQty = 0;
                                 }
                             }

                             // Damage is booked only after good is used up, and its remainder is
                             // worked out after GOOD_QTY was raised above, so one line can take
                             // the last good units and then some damage.
                             if (goodQty == 0 && damaQty > 0)
                             {
                                 if (damaQty >= CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY))
                                 {
                                     damaQty = CommonMethod.GetDecReduce(damaQty, CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY));
                                     // The added damage is the remainder recomputed from the
                                     // current GOOD_QTY and DAMAGE_QTY; the carried damaQty was
                                     // reduced by that same remainder in the line above.
                                     detailqc.DAMAGE_QTY = detailqc.DAMAGE_QTY + CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY);
                                 }
                                 else
                                 {
                                     detailqc.DAMAGE_QTY = detailqc.DAMAGE_QTY + damaQty;
                                     damaQty = 0;
                                 }
                             }
                         }
                         else
                         {
                             if (qtyGiven)
                             {
                                 // Given quantities are already used up, so this line is left
                                 // unchanged and gets no inbound call or history.
                                 continue;
                             }
                             // With no quantities given at all, each line's whole remainder is
                             // confirmed as good.
                             detailqc.GOOD_QTY = detailqc.GOOD_QTY + CommonMethod.GetDecReduce(detailqc.QC_QTY, detailqc.GOOD_QTY, detailqc.DAMAGE_QTY);
                         }

                         List<qc_detail_history> history = null;

                         // Each line is input and confirmed through the shared unit of work, and
                         // its history comes back through the ref argument.
                         List<SyncResult> syncres =   inboundFunction.ExecuteQcInputAndConfirm(_context, _WmsUnity, detailqc, wh, damagereason, remark, ref history);

                         if (syncres.FirstOrDefault(f => f.IS_OK == "N") != null)
                         {
                             // The first failed sync result aborts the loop, and the catch block
                             // rolls back every line confirmed so far.
                             throw new BusinessException(syncres.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);

                         }

                         historyRecord.AddRange(history);
                    }          

                    // The unit of work commits its changes first, and the database transaction is
                    // committed after it.
                    _WmsUnity.Commit();

                    transaction.Commit();
                    committed = true;

                    // The status update and the automatic QC or putaway run after the commit, so a
                    // failure in them gives a "N" result while the confirmed quantities stay
                    // saved.
                    inboundFunction.UpdateQcStatus(qcid, wh);

                    if (historyRecord != null && historyRecord.Count > 0)
                    {
                        // The receipt id is taken from the first line, so this step assumes all
                        // lines of the QC belong to one receipt.
                        inboundFunction.AutoAddQcOrPutaway(QcList.FirstOrDefault().RECEIPT_ID, qcid, "", null, historyRecord, "QC", wh);
                    }
                }
                catch (Exception ex)
                {
                    if (!committed)
                    {
                        transaction.Rollback();
                    }
                    // The exception message becomes the error text returned to the caller.
                    syncResult.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
                finally
                {
                    // The transaction is disposed on every path, whether it committed, rolled back
                    // or failed.
                    transaction.Dispose();
                }


                if (syncResult.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = syncResult.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
                    return JsonConvert.JsonSerializer(result, false);
                }


                result.STATUS = "N";
                // A new repository is resolved to read the state after commit; STATUS is "Y" only
                // when no line of the QC remains outside the Complete status.
                if (UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<qc_detail>>().GetByQuery(q => q.QC_ID == qcid && q.QC_STATUS_SC != QcStatus.Complete).ToList().Count == 0)
                {
                    result.STATUS = "Y";
                }
                result.EXEC_RESULT = "Y";
                result.ERROR_MSG = C.R("WebApiService_000067");
                return JsonConvert.JsonSerializer(result, false);
            }


            // Reached when the filters left no lines, and answered with the same not-found message
            // as an unknown QC.
            result.EXEC_RESULT = "N";
            result.ERROR_MSG = C.R("WebApiService_000066");
            return JsonConvert.JsonSerializer(result, false);
        }

        /// <summary>
        /// QC确认(WMS) ForModify
        /// </summary>
        public string ForQcConfirm(List<ForQcConfirmPara> forqcconfirmpara, WHConfigQueryDTO wh)
        {


            List<WebApiResult> webApiResults = new List<WebApiResult>();
            // Each item runs in its own QcConfirm call and transaction, so items that succeed stay
            // confirmed even when a later item fails.
            foreach (var per in forqcconfirmpara)
            {
           
                var pararesult = QcConfirm(per.QC_ID, per.SKU_ID, per.GOOD_QTY, per.DAMAGE_QTY, per.DAMAGE_REASON, per.REMARK, per.LPN_ID,per.CASE_ID, per.SKU_LOT, wh,per.IS_COMPLETE_QC,per.QC_RESULT,per.QC_LINE_ID);
                // Each JSON result is parsed back into a WebApiResult so that the failures can be
                // merged below.
                webApiResults.Add(JsonConvert.DeserializeObject<WebApiResult>(pararesult));
            }


            if (webApiResults.FirstOrDefault(f=>f.EXEC_RESULT=="N")!=null)
            {
                // The failed items' ids and messages are each joined with ";" into one failure
                // result.
                return JsonConvert.JsonSerializer(new WebApiResult() { ID= String.Join(";", webApiResults.Where(f => f.EXEC_RESULT == "N").Select(s=>s.ID).ToArray()), EXEC_RESULT = "N",ERROR_MSG= String.Join(";", webApiResults.Where(f => f.EXEC_RESULT == "N").Select(s => s.ERROR_MSG).ToArray()) }, false);
            }
            // STATUS is "Y" when at least one item reported that its QC is fully complete.
            return JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "Y",STATUS= webApiResults.FirstOrDefault(f => f.STATUS == "Y")!=null?"Y":"N", ERROR_MSG = C.R("WebApiService_000067") }, false);
        }


    }
}
