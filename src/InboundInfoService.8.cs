/*
 * Confirms quality-inspection lines of one inspection order and then generates putaway details for
 * the confirmed lines. Both entry points select history lines that are still in Processing status,
 * either by GUID or by line id, after CheckQcInvLot has screened them. Each confirms through
 * SaveQcConfirmInfo, turns failures into SyncResult rows marked "N" instead of throwing, and
 * refreshes the order's inspection status at the end. DetailQcConfirmNew also keeps the loaded
 * lines in a field that QcDetailHistory exposes.
 */
using SCM.WMS7.DTO.QueryForSplit;
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;

using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.RoleManage.Service;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.Contract;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Order;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WMS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Service.Const;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WMS;
using SCM.WMS7.Service.Common.UDF;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.ExceptionEx;

using System.Transactions;
using SCM.WMS7.Contract.EventDrived;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Passes only when the lot's total inventory is fully available and equals the inspected
        /// quantity; for example, INV_QTY 10 with AVAILABLE_QTY 8 fails the first test.
        /// </summary>
        private void CheckInvQty(string Lot, List<vinv_lot_loc_lpn_case> invs, decimal QcQty)
        {
            if (invs.Sum(x => x.INV_QTY) != invs.Sum(x => x.AVAILABLE_QTY))
                throw new BusinessException(string.Format(C.R("InboundInfoService_Check33"), Lot));

            if (invs.Sum(x => x.INV_QTY) != QcQty)
                throw new BusinessException(string.Format(C.R("InboundInfoService_Check34"), Lot));
        }

        /// <summary>
        /// 质检确认
        /// </summary>
        /// <param name="qcid">质检单ID</param>
        public List<SyncResult> DetailQcConfirm(string guids, string qcid, WHConfigQueryDTO wh = null, decimal[] lineIds = null)
        {
            var requestData = new { qcid, lineIds };
            var user = UserContext.GetLoginUser();

            List<SyncResult> result = new List<SyncResult>();
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);

            //质检历史单明细Repo
            var historyRepo = unity.Resolve<CrudRepository<qc_detail_history>>();
            //入库服务
            var inboundFunc = unity.Resolve<InboundFunction>();
            var UOW = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // With neither GUIDs nor line ids there is nothing to select, so a single header-level
            // error is returned.
            if (string.IsNullOrWhiteSpace(guids) && requestData.lineIds == null)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = requestData.qcid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_Check35") });
                return result;
            }
            // Splitting drops empty entries, so "a,,b" yields two keys.
            List<string> listKey = (guids ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => s).ToList();
            result = CheckQcInvLot(unity, qcid, guids, lineIds);
            if (result.Any())
            {
                // Removes the GUIDs of lines that failed the inventory check. When guids was
                // empty, listKey is already empty, so any check result ends the call at the return
                // below.
                listKey = listKey.Where(x => !result.Where(x => x.IS_OK == "N").Select(x => x.DATA_LINE_ID).ToList().Contains(x)).ToList();
                if (!listKey.Any())
                {
                    return result;
                }
            }
            #region 获取质检单数据
            try
            {
            
            List<qc_detail_history> his = null;

            var hisQ = historyRepo.GetQueryableByQuery(g => g.QC_ID == requestData.qcid && g.STATUS_SC.Equals(QcStatus.Processing), false);
            // GUIDs take precedence, and line ids are used only when no GUID keys remain.
            if (!listKey.IsEmpty())
                hisQ = hisQ.Where(q => listKey.Contains(q.GUID));
            else
                hisQ = hisQ.Where(q => requestData.lineIds.Contains(q.QC_LINE_ID));
            his = hisQ.ToList();


            #region 检查质检历史单

            // Stops with an exception, which the outer catch turns into a header-level error, when
            // the selection finds no usable history.
            CheckQcHistoryDetailExist(his);
            #endregion
            #endregion

            #region 质检单确认
            var skus = his.Select(s => s.SKU_ID).Distinct().ToList();

            List<SaveOneKeyQcDelegate> actList = new List<SaveOneKeyQcDelegate>();

            List<object> paralist = new List<object>();

            var whConfig = unity.Resolve<WHConfigQueryDTO>();
            // Builds one parameter entry per SKU, so the lines of one SKU are confirmed together.
            foreach (var item in skus)
            {
                // The sort key is a string, so the order is textual rather than numeric: "Q1"+"9"
                // sorts above "Q1"+"10" in descending order.
                var detailsList = his.Where(w => w.SKU_ID == item).OrderByDescending(o => o.QC_ID + o.QC_LINE_ID.ToString()).ToList();
                SaveOneKeyQcDelegate d = new SaveOneKeyQcDelegate(SaveQcConfirmInfo);
                paralist.Add(detailsList);
                actList.Add(d);
            }

            var resultTask = CommonMethod.ThreadExecLimit<qc_detail_history>(paralist, true, 0);

            // Each parameter is cast back to its SKU's line list and confirmed by
            // SaveQcConfirmInfo under the user captured at the start, and the results are appended
            // after the check results.
            result.AddRange(MultiTaskFactory.GetResult<object, SyncResult>(resultTask, (param, index) => SaveQcConfirmInfo((List<qc_detail_history>)param, user), null).ToList());

            var successdata = result.Where(n => n.IS_OK == "Y").ToList();
            foreach (var item in successdata)
            {
                // A successful result carries the history line's GUID in NEW_ID, and that GUID is
                // used here to find the line again for putaway generation.
                var d = his.First(n => n.QC_ID == item.DATA_ID && n.GUID == item.NEW_ID);
                try
                {
                    // A putaway failure adds an "N" row but leaves the earlier "Y" row in place,
                    // so one line can have both.
                    inboundFunc.GeneratePutawayDetailAfterQc(d, wh);
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.DATA_ID, DATA_LINE_ID = item.DATA_LINE_ID, IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000276"), item.DATA_ID, item.DATA_LINE_ID, ex.Message) });
                }
            }
            if (successdata.Any())
            {
                // A non-empty return value is treated as the error text, and it is reported
                // against the whole order.
                var result5 = inboundFunc.UpdateQcStatus(requestData.qcid, null, false, true);

                if (!string.IsNullOrEmpty(result5))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = requestData.qcid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + result5 });
                }
                // Message payload: the warehouse of the first loaded line, the order id, and the
                // distinct successful line ids joined by commas.
                var message = ValueTuple.Create(his.First().WH_ID, requestData.qcid, string.Join(",",
                    successdata.Select(a => a.DATA_LINE_ID).Distinct().ToArray()));
                // Runs in the background with its own resolved container, so sending the message
                // does not delay the returned result.
                ScopedTask.Run(unity => unity.Resolve<IMessageService>().SendWMSMessage("8", message));

            }
            #endregion
            }

            
            catch (Exception exmaster)
            {
                // Unexpected failures are logged and reported as one order-level row, so results
                // gathered before the exception are still returned.
                LogEx.LogError(exmaster);
                result.Add(new SyncResult { WH_ID = "", DATA_ID = requestData.qcid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000021") + ":" + exmaster.Message });

            }
            return result;

        }

        /// <summary>
        /// Holds the lines that the last DetailQcConfirmNew call loaded; it is empty or stale until
        /// that call reaches its save step.
        /// </summary>
        public List<qc_detail_history> QcDetailHistory => qcDetailHistory;
        
        public List<SyncResult> DetailQcConfirmNew(string qcid, decimal[] lineIds, WHConfigQueryDTO wh = null, List<string> guIds = null)
        {
            List<SyncResult> result = new List<SyncResult>();

            //质检历史单明细Repo
            var historyRepo = unity.Resolve<CrudRepository<qc_detail_history>>();
            //入库服务
            var inboundFunc = unity.Resolve<InboundFunction>();

            if (lineIds == null && guIds.IsEmpty())
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = qcid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_Check35") });
                return result;
            }

            result = CheckQcInvLot(unity, qcid, guIds.Plain(100, ","), lineIds);
            // Unlike DetailQcConfirm, any failed check aborts the whole request instead of
            // dropping only the failing lines.
            if (result.Any(a=> a.IS_OK =="N"))
            {
                return result;
            }

            try
            {
                // The false argument is passed to the repository query together with the
                // Processing status filter, so lines already confirmed are not picked up again.
                var hisQ = historyRepo.GetQueryableByQuery(g => g.QC_ID == qcid && g.STATUS_SC.Equals(QcStatus.Processing), false);
                if (!guIds.IsEmpty())
                    hisQ = hisQ.Where(g => guIds.Contains(g.GUID));
                else
                    hisQ = hisQ.Where(g => lineIds.Contains(g.QC_LINE_ID));
                var his = hisQ.ToList();
                // All selected lines are confirmed in one call, not split per SKU.
                var confirmed = SaveQcConfirmInfo(his, UserContext.GetLoginUser());
                result.AddRange(confirmed);
                // Set after the save, so the property reflects this request's lines only once
                // confirmation has run.
                qcDetailHistory = his;
                // This loop enumerates the lines loaded before the save that the save confirmed
                // (one result per line, in order).
                foreach (var item in his.Where((h, i) => confirmed[i].IS_OK == "Y"))
                {
                    try
                    {
                        // Passes this service's container so that putaway generation resolves its
                        // dependencies from the same context.
                        inboundFunc.GeneratePutawayDetailAfterQc(item, wh, unity);
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.QC_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000276"), item.QC_ID, item.QC_LINE_ID, ex.Message) });
                    }
                }
                // Runs even when no line was confirmed, and a non-empty return value is reported
                // as an order-level error.
                var result5 = inboundFunc.UpdateQcStatusNew(qcid, false, true);

                if (!string.IsNullOrEmpty(result5))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = qcid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + result5 });
                }
            }
            catch (Exception exmaster)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = qcid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000021") + ":" + exmaster.Message });
            }

            return result;

        }
    }
}
