/*
 * Confirms putaway and quality-check (QC) results in batches for one warehouse.
 * BatchPutawayConfirm calls PutawayConfirmNew once per line and folds the outcomes into one
 * WebApiResult. BatchQcConfirm loads the open lines of one QC order and matches each submitted row
 * to a line in memory. It turns the entered good and damage counts into per-line quantities and
 * confirms every line through InboundFunction on a unit of work that commits once after all lines
 * succeed. It then refreshes QC status, starts follow-up QC or putaway from the collected history
 * rows, and reports whether any open lines remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections.Concurrent;

using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.NetUtilities;
using Quantum.FrameWorkCore.FileUtilities;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ThreadTask;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.REQ;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.OpenApi;
using Dapper;
using SCM.Common.Rouses;
using Newtonsoft.Json;
using ExcelExportLib.util;
using SCM.WMS7.DTO.Mobile;
using Autofac;
using Quantum.Framework;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Inbound;
using System.Transactions;
using SCM.WMS7.Service.Inbound.ByRcvDiffOper;
using SCMMessage.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.CloudApi.ShopifyApi;
using SCM.WMS7.DTO.CloudApi.OpenApi;
using SCM.WMS7.Service.CloudApi;
using SCM.WMS7.DTO.CloudApi;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Runs each putaway line in order and keeps every result. Later lines still run when an
        /// earlier one fails.
        /// </summary>
        public WebApiResult BatchPutawayConfirm(List<BatchPutawayPara> batchputawaypara, WHConfigQueryDTO wh)
        {
            List<WebApiResult> lists = new List<WebApiResult>();
            foreach(var item in batchputawaypara)
            {
                var rs = PutawayConfirmNew(item.RECEIPT_ID, item.CASE_ID, item.LPN_ID, item.OWNER_ID, item.SKU_ID, item.skulot, null, item.TO_LOC, item.PUTAWAY_QTY,wh,item.EXTERNAL_ID,item.LINE_ID,null);
                lists.Add(rs);
            }
            // Any failure makes the whole result N. For example, if three lines are sent and the
            // second and third fail with IDs A and B, ID is "A;B" and ERROR_MSG comes from the
            // second line.
            if (lists.FirstOrDefault(f=>f.EXEC_RESULT=="N")!=null)
            {
                return new WebApiResult { ID = string.Join(";", lists.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID).ToArray()), EXEC_RESULT = "N", ERROR_MSG = lists.FirstOrDefault(f => f.EXEC_RESULT == "N").ERROR_MSG };
            }
            // An empty input list also reaches here and yields Y.
            return new WebApiResult { EXEC_RESULT = "Y" };
        }

        /// <summary>
        /// Returns a JSON-serialized WebApiResult. EXEC_RESULT reports success, and on success
        /// STATUS tells whether the QC order has no open lines left.
        /// </summary>
        public string BatchQcConfirm(string qcid, List<QcConfirmPara> qcconfirmpara, string qcresult, WHConfigQueryDTO wh)
        {

            WebApiResult re = new WebApiResult();
            // All repositories and units of work below are resolved from this warehouse container.
            var container = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var qcoperator = container.Resolve<CrudRepository<qc_detail>>();
            var inboundfunction = container.Resolve<InboundFunction>();
            var _unitofWork2 = container.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // User, session and warehouse gid are read up front and handed to the event log
            // written after the commit.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            var whgid = CommonMethod.GetWhGid(container);


            // Only lines whose status is not Complete are loaded. This list is used both to match
            // the submitted rows and to reload the stored values in the second pass.
            List<qc_detail> qcdetails = qcoperator.GetByQuery(q => q.QC_ID == qcid && q.QC_STATUS_SC != QcStatus.Complete, true, true).ToList();
            // A QC order with no open lines fails at once with nothing changed.
            if (qcdetails == null || qcdetails.Count == 0)
            {
                re.EXEC_RESULT = "N";
                re.ERROR_MSG = C.R("WebApiService_000066");
                return re.JsonSerializer();
            }
            List<SyncResult> lists = new List<SyncResult>();
            List<qc_detail_history> Himodels = new List<qc_detail_history>();
            if (qcdetails != null && qcdetails.Count > 0)
            {
                // The receipt of the first open line is kept for the follow-up QC or putaway step.
                string rececipt = qcdetails.FirstOrDefault().RECEIPT_ID;
                //质检提交
                _unitofWork2.ProhibitCommit();
                // Commits on _unitofWork2 are held back from here until ResetCommit after the
                // loop. The per-line work is therefore either committed in one step or discarded
                // by Reset in the catch.
                try
                {
                    // Holds one entry per QC_ID plus LINE_ID. A directly matched line is stored as
                    // a copy that carries the entered quantities, and a sibling line is stored as
                    // the loaded object with its stored quantities.
                    List<qc_detail> allcoetails = new List<qc_detail>();
                    // Key format is "QC_ID-LINE_ID", and the value is [damage reason, remark].
                    // Only directly matched lines get a key.
                    Dictionary<string, object[]> dicqccoetails = new Dictionary<string, object[]>();
                    foreach (var item in qcconfirmpara)
                    {
                        // The filter starts from the status condition and is narrowed by each
                        // non-empty key field. Empty fields add no condition, so a row with only
                        // SKU_ID picks the first open line of that SKU.
                        Expression<Func<qc_detail, bool>> exp = CommonMethod.ScreenListWhere<qc_detail>(null, new List<object[]> { new object[] { "QC_STATUS_SC", QcStatus.Complete } }, false);
                        if (!string.IsNullOrEmpty(item.LOC))
                        {
                            exp = CommonMethod.ScreenListWhere<qc_detail>(exp, new List<object[]> { new object[] { "LOC", item.LOC } });
                        }
                        if (!string.IsNullOrEmpty(item.SKU_ID))
                        {
                            exp = CommonMethod.ScreenListWhere<qc_detail>(exp, new List<object[]> { new object[] { "SKU_ID", item.SKU_ID } });
                        }
                        if (!string.IsNullOrEmpty(item.LPN_ID))
                        {
                            exp = CommonMethod.ScreenListWhere<qc_detail>(exp, new List<object[]> { new object[] { "LPN_ID", item.LPN_ID } });
                        }
                        if (!string.IsNullOrEmpty(item.CASE_ID))
                        {
                            exp = CommonMethod.ScreenListWhere<qc_detail>(exp, new List<object[]> { new object[] { "CASE_ID", item.CASE_ID } });
                        }
                        if (!string.IsNullOrEmpty(item.LINE_ID))
                        {
                            // decimal.Parse throws on a non-numeric LINE_ID. The catch block then
                            // discards the whole batch.
                            exp = CommonMethod.ScreenListWhere<qc_detail>(exp, new List<object[]> { new object[] { "LINE_ID", decimal.Parse(item.LINE_ID) } });
                        }
                        var data = new List<qc_detail>(qcdetails);
                        if (exp!=null)
                        {
                            // Matching runs in memory on a copy of the open lines, so no query is
                            // issued per submitted row.
                            data = data.Where(exp.Compile()).ToList();
                        }
                        // Only the first match is used. A row that matches nothing is skipped
                        // without error.
                        var qcdetail = data.FirstOrDefault();
                        if (qcdetail != null)
                        {   
                            //回写记录
                            var tempdetailModel = CommonMethod.MapData<qc_detail, qc_detail>(qcdetail, new qc_detail());
                            var existingDetail = allcoetails.FirstOrDefault(f => f.QC_ID == tempdetailModel.QC_ID && f.LINE_ID == tempdetailModel.LINE_ID);
                            if (existingDetail == null)
                            {
                                // An empty count becomes 0. A non-numeric count throws and fails
                                // the batch.
                                tempdetailModel.GOOD_QTY = Convert.ToDecimal((string.IsNullOrEmpty(item.GOOD_QTY)? "0":item.GOOD_QTY));
                                tempdetailModel.DAMAGE_QTY = Convert.ToDecimal((string.IsNullOrEmpty(item.DAMAGE_QTY) ? "0" : item.DAMAGE_QTY));
                                allcoetails.Add(tempdetailModel);
                                dicqccoetails.Add($"{tempdetailModel.QC_ID}-{tempdetailModel.LINE_ID}", new object[] { (string.IsNullOrEmpty(item.DAMAGE_REASON) ? "" : item.DAMAGE_REASON), (string.IsNullOrEmpty(item.REMARK) ? "" : item.REMARK) });
                                // Other lines of the same receipt line that also passed this row's
                                // filter are added uncopied, without reason or remark.
                                var detaillist = data.Where(w=>w.RECEIPT_ID==tempdetailModel.RECEIPT_ID && w.RECEIPT_LINE_ID==tempdetailModel.RECEIPT_LINE_ID).ToList();
                                foreach (var qcitem in detaillist)
                                {
                                    if (allcoetails.FirstOrDefault(f=>f.QC_ID== qcitem.QC_ID && f.LINE_ID==qcitem.LINE_ID) == null)
                                    {
                                        allcoetails.Add(qcitem);
                                    }
                                }
                            }
                            else
                            {
                                // When a line is hit again, the later row replaces the entry, so
                                // the last submission wins. For example, good 5 and then good 2
                                // for the same line leaves 2.
                                allcoetails.Remove(existingDetail);
                                tempdetailModel.GOOD_QTY =Convert.ToDecimal((string.IsNullOrEmpty(item.GOOD_QTY) ? "0" : item.GOOD_QTY));
                                tempdetailModel.DAMAGE_QTY = Convert.ToDecimal((string.IsNullOrEmpty(item.DAMAGE_QTY) ? "0" : item.DAMAGE_QTY));
                                allcoetails.Add(tempdetailModel);
                                // If the entry being replaced was a sibling, there is no key, and
                                // the line still gets no reason or remark.
                                if (dicqccoetails.ContainsKey($"{tempdetailModel.QC_ID}-{tempdetailModel.LINE_ID}"))
                                {
                                    dicqccoetails[$"{tempdetailModel.QC_ID}-{tempdetailModel.LINE_ID}"] = new object[] { (string.IsNullOrEmpty(item.DAMAGE_REASON) ? "" : item.DAMAGE_REASON), (string.IsNullOrEmpty(item.REMARK) ? "" : item.REMARK) };
                                }
                            }
                        }        
                    }
                    foreach (var item in allcoetails)
                    {
                        //最后将质检提交后的数据回写回去
                        var qcitem = qcdetails.FirstOrDefault(f=>f.QC_ID==item.QC_ID && f.LINE_ID==item.LINE_ID);//取原数据
                        // tmpdetailModel starts from the stored row, while item carries the
                        // entered quantities, or the stored ones for sibling lines.
                        var tmpdetailModel = CommonMethod.MapData<qc_detail, qc_detail>(qcitem, new qc_detail());
                        //如果在界面选择NG按钮 则提交时将所有本次提交的数据都记录为不良数
                        if (!string.IsNullOrEmpty(qcresult) && qcresult=="N")
                        {
                            tmpdetailModel.GOOD_QTY = 0;
                            // Even after the NG override, the allocation below still adds the
                            // entered counts on top.
                            tmpdetailModel.DAMAGE_QTY = qcitem.QC_QTY;
                        }
                     
                        //输入了数量时按输入数量分配，否则剩余数量全部记为良品
                        decimal? inputgqty = item.GOOD_QTY;
                        // These values are nullable. Null compares false with 0, so a null count
                        // counts as no input.
                        decimal? inputdqty = item.DAMAGE_QTY;
                        if ((inputgqty > 0 || inputdqty >0))
                        {
                            if (inputgqty > 0)
                            {
                                // The good count is capped at the remainder from GetDecReduce. For
                                // example, with a remainder of 6 and 4 entered, GOOD_QTY grows by
                                // 4 and inputgqty becomes 0. With 9 entered, GOOD_QTY grows by 6
                                // and inputgqty keeps the GetDecReduce leftover.
                                if (inputgqty >= CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY))
                                {
                                    inputgqty = CommonMethod.GetDecReduce(inputgqty, CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY));
                                    tmpdetailModel.GOOD_QTY = tmpdetailModel.GOOD_QTY + CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY);
                                }
                                else
                                {
                                    tmpdetailModel.GOOD_QTY = tmpdetailModel.GOOD_QTY + inputgqty;
                                    inputgqty = 0;
                                }
                            }
                            // Damage is allocated only when inputgqty ends at exactly 0. Its
                            // remainder is recomputed from the already updated GOOD_QTY.
                            if (inputgqty==0 && inputdqty > 0)
                            {
                                if (inputdqty >= CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY))
                                {
                                    inputdqty = CommonMethod.GetDecReduce(inputgqty, CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY));
                                    tmpdetailModel.DAMAGE_QTY = tmpdetailModel.DAMAGE_QTY + CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY);
                                }
                                else
                                {
                                    tmpdetailModel.DAMAGE_QTY = tmpdetailModel.DAMAGE_QTY+inputdqty;
                                    inputdqty = 0;
                                }
                            }
                        }
                        else
                        {
                            //数量为NULL或者0 剩余数量全部记为良品
                            tmpdetailModel.GOOD_QTY = tmpdetailModel.GOOD_QTY + CommonMethod.GetDecReduce(tmpdetailModel.QC_QTY, tmpdetailModel.GOOD_QTY, tmpdetailModel.DAMAGE_QTY);
                        }
                        List<qc_detail_history> models = null;
                        
                        string INPUT_DAMAGE_REASON = String.Empty;
                        string INPUT_REMARK = String.Empty;
                        // Sibling lines have no key and are confirmed with empty reason and
                        // remark.
                        if (dicqccoetails.ContainsKey($"{item.QC_ID}-{item.LINE_ID}"))
                        {
                            INPUT_DAMAGE_REASON = dicqccoetails[$"{item.QC_ID}-{item.LINE_ID}"][0].ToString();
                            INPUT_REMARK = dicqccoetails[$"{item.QC_ID}-{item.LINE_ID}"][1].ToString();
                        }
                    
                        // Both the base _unitofWork and _unitofWork2 are passed. models is filled
                        // by reference with the history rows for this line.
                        var excmsg = inboundfunction.ExecuteQcInputAndConfirm(container, _unitofWork, tmpdetailModel, wh, INPUT_DAMAGE_REASON, INPUT_REMARK, ref models, _unitofWork2);
                        // The first failing line turns into an exception, which sends the whole
                        // batch to the catch block.
                        if (excmsg.FirstOrDefault(f => f.IS_OK == "N") != null)
                        {
                            throw new BusinessException(excmsg.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                        }
                        Himodels.AddRange(models);
                    }
                    // Commits are enabled again and then made once for all lines.
                    _unitofWork2.ResetCommit();
                    _unitofWork2.Commit();

                    // The event log is queued only on the success path, after the commit.
                    ScopedTask.Run((taskUnity) =>
                    {
                        //记录日志
                        MessageTool.SaveEventLog("WMS", C.R("质检结果确认"), new { QCID = qcid, WHGID = whgid }.JsonSerializer(), user, userssid, billId: qcid, wh: CommonMethod.GetWh(taskUnity), isSync: false, isEvent: false);

                    });

                }
                catch (Exception ex)
                {
                    // The catch block discards staged changes, drops the collected history rows
                    // and records the message. Execution continues, so the status update still runs.
                    _unitofWork2.Reset();
                    Himodels.Clear();
                    lists.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });

                }
                // Runs whether the batch committed or was discarded.
                inboundfunction.UpdateQcStatus(qcid, wh);
                // Himodels is non-empty only after a successful commit, because the catch block
                // clears it.
                if (Himodels != null && Himodels.Count > 0)
                {
                    try
                    {
                        inboundfunction.AutoAddQcOrPutaway(rececipt, qcid, "", null, Himodels, "QC", wh);
                    }
                    catch(Exception ex)
                    {
                        // A failure in the follow-up step is only logged, and the response can
                        // still be Y.
                        LogEx.LogInfo(ex.Message);
                    }
                }
                // lists gains entries only in the catch block, so any entry means the batch was
                // discarded.
                if (lists.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    re.EXEC_RESULT = "N";
                    re.ERROR_MSG = lists.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
                    return re.JsonSerializer();
                }
                // STATUS becomes Y only if a new child container, queried after the commit, finds
                // no open lines for this QC order.
                re.STATUS = "N";
                using (var scope = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(container)))
                {
                    var qcoperator2 = scope.Resolve<CrudRepository<qc_detail>>();
                    var qcdetails2 = qcoperator2.GetByQuery(q => q.QC_ID == qcid && q.QC_STATUS_SC != QcStatus.Complete, true, false).ToList();
                    if (qcdetails2.Count == 0)
                    {
                        re.STATUS = "Y";
                    }
                }
                re.EXEC_RESULT = "Y";
                // Success message returned together with the computed STATUS.
                re.ERROR_MSG = C.R("WebApiService_000067");
                return re.JsonSerializer();
            }
            re.EXEC_RESULT = "N";
            re.ERROR_MSG = C.R("WebApiService_000066");
            return re.JsonSerializer();
        }
    }
}
