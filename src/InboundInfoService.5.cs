/*
 * Reverses quality-check records for a batch of QC history rows. It checks the QC lock once, then
 * for each row subtracts the row's quantity from its QC detail line, deletes the history row,
 * recomputes the detail status, and for rows that came from a receipt gives rejected quantity back
 * to receipt detail lines. Each row is committed on its own, so a failing row is reset and
 * reported without undoing rows already committed. Every row in the list gets exactly one
 * SyncResult, with IS_OK "Y" or "N".
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheExService;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConstDefine;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Json;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.Resolve;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.Common.DBExtention;
using SCM.Configration.DTO.EntEvents;
using SCM.Configration.IService;
using SCM.Contract.EntEvents;
using SCM.Contract.Spi;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.Spi.WMS.DTO;
using SCM.WMS7.DTO.Entities.Inbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Parameters;
using SCM.WMS7.Model.Extensions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Doi;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// QC
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        #region 取消质检
        /// <summary>
        /// 服务端->取消QC
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public List<SyncResult> CancelQcInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whconfig)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> results = new List<SyncResult>();
            // The child scope is built from the warehouse config and disposed at the end, so every
            // repository and the unit of work below come from this one scope.
            using (IWorkContextScope subScope = UnityTool.GetCreateChildContainer(whconfig))
            {
                var wmsWorkContext = subScope.WorkContext as IWmsWorkContext;
                var taskRepo = wmsWorkContext.Resolve<CrudRepository<receipt_detail>>();
                var qcRepo = wmsWorkContext.Resolve<CrudRepository<qc>>();
                var qcdRepo = wmsWorkContext.Resolve<CrudRepository<qc_detail>>();
                var qchRepo = wmsWorkContext.Resolve<CrudRepository<qc_detail_history>>();
                var processRepo = wmsWorkContext.Resolve<CrudRepository<receipt_process>>();
                var inboundObj = wmsWorkContext.Resolve<InboundFunction>();
                var inboundCM = wmsWorkContext.Resolve<InboundCommonMethod>();
                var uow = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                // The "as" cast gives null when obj is not a List of qc_detail_history.
                var list = obj as List<qc_detail_history>;
                var user = UserContext.GetLoginUser();
                // The lock check runs once, against the first row's QC_ID only.
                var item = list.FirstOrDefault();
                if (item != null)
                {
                    CheckPrecQcLock(item.QC_ID, wmsWorkContext);
                }
                else
                {
                    // An empty list throws here, before any data is changed.
                    throw new BusinessException(C.R("InboundInfoService_000266"));
                }
                foreach (var i in list)
                {
                    try
                    {
                        // If no detail line matches, the next line throws; the catch below turns
                        // that into an "N" result for this row.
                        var qcd = qcdRepo.GetByID(i.QC_ID, i.QC_LINE_ID);
                        var qcRecord = qcRepo.GetByID(qcd.QC_ID);
                        if (qcRecord == null)
                        {
                            results.Add(new SyncResult { WH_ID = i.WH_ID, DATA_ID = i.QC_ID, DATA_LINE_ID = i.QC_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000267"), i.QC_ID) });
                            continue;
                        }
                        // A closed QC header blocks cancelling any of its lines.
                        if (qcRecord.QC_STATUS_SC.Equals(CommonStatus.Closed))
                        {
                            results.Add(new SyncResult { WH_ID = i.WH_ID, DATA_ID = i.QC_ID, DATA_LINE_ID = i.QC_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000268"), i.QC_ID) });
                            continue;
                        }
                        // A history row whose own status is Complete is refused and left
                        // unchanged.
                        if (i.STATUS_SC.Equals(QcStatus.Complete))
                        {
                            results.Add(new SyncResult { WH_ID = i.WH_ID, DATA_ID = qcd.QC_ID, DATA_LINE_ID = i.QC_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000269"), qcd.QC_ID, qcd.LINE_ID) });
                            continue;
                        }
                        // Skipped rows reduce only the two skip counters. For example,
                        // QCD_SKIP_QTY 10 and QC_QTY 4 leave 6.
                        if (i.IS_SKIP_QC == "Y")
                        {
                            qcd.QCD_SKIP_QTY = qcd.QCD_SKIP_QTY - i.QC_QTY;
                            qcd.GOOD_SKIP_QTY = qcd.GOOD_SKIP_QTY - i.QC_QTY;
                        }
                        else
                        {
                            qcd.QCD_QTY = qcd.QCD_QTY - i.QC_QTY;
                            // Any result other than "OK" is taken back from DAMAGE_QTY.
                            if (i.QC_RESULT_SC.Equals("OK"))
                            {
                                qcd.GOOD_QTY = qcd.GOOD_QTY - i.QC_QTY;
                            }
                            else
                            {
                                qcd.DAMAGE_QTY = qcd.DAMAGE_QTY - i.QC_QTY;
                            }
                            // If QC_QTY plus QC_SKIP_QTY no longer equals EXPECTED_QTY,
                            // QC_SKIP_QTY is reset to the remainder. For example, expected 100
                            // with QC_QTY 60 and skip 30 sets skip to 40.
                            if ((qcd.QC_QTY + qcd.QC_SKIP_QTY) != qcd.EXPECTED_QTY)
                            {
                                qcd.QC_SKIP_QTY = qcd.EXPECTED_QTY - qcd.QC_QTY;
                            }
                        }
                        qchRepo.Delete(d => d.GUID == i.GUID);
                        // The status is recomputed from the qcd whose quantities were already
                        // reduced above.
                        qcd.QC_STATUS_SC = inboundCM.GetQcDetailStatus(i.QC_ID, i.QC_LINE_ID, wmsWorkContext, qcd);
                        qcdRepo.Update(qcd);
                        #region 如果是从入库单过来的，需要反写数量
                        // History source "20" marks rows that came from a receipt, whose rejected
                        // quantity must be given back.
                        if (i.QC_HISTORY_FROM == "20")
                        {
                            // Only receipt lines with the same receipt, SKU and case that still
                            // have rejected quantity are used, taken in LINE_ID order.
                            var tasks = taskRepo.GetByQuery(n => n.RECEIPT_ID.Equals(i.RECEIPT_ID) && n.SKU_ID.Equals(i.SKU_ID) && n.CASE_ID.Equals(i.CASE_ID) && n.REJECTED_QTY > 0, true, false).OrderBy(n => n.LINE_ID);
                            decimal? tqty = i.QC_QTY;
                            foreach (var task in tasks)
                            {
                                // The cancelled quantity drains lines in order. For example, 5
                                // against lines rejecting 3 and 4 sets the first to 0, leaves 2,
                                // and cuts the second to 2. Any amount beyond the total rejected
                                // is dropped.
                                if (tqty > task.REJECTED_QTY)
                                {
                                    tqty = tqty - task.REJECTED_QTY;
                                    task.REJECTED_QTY = 0;
                                }
                                else
                                {
                                    task.REJECTED_QTY = task.REJECTED_QTY - tqty;
                                    break;
                                }
                            }
                        }
                        #endregion

                        // The commit runs once per row, so each row's changes are saved on their
                        // own.
                        uow.Commit(true);
                        results.Add(new SyncResult { WH_ID = i.WH_ID, DATA_ID = qcd.QC_ID, DATA_LINE_ID = i.QC_LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // Reset discards only this row's pending changes, and rows already
                        // committed stay saved.
                        uow.Reset();
                        results.Add(new SyncResult { WH_ID = i.WH_ID, DATA_ID = i.QC_ID, DATA_LINE_ID = i.QC_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000270"), i.QC_ID, i.QC_LINE_ID.ToString(), ex.Message) });
                    }
                }
            }
            return results;
        }
        #endregion
    }
}
