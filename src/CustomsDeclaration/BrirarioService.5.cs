/*
 * Puts a given quantity of goods away into one location for a set of receipt and SKU pairs, then
 * reports whether the whole receipt batch is fully put away. PutawayConfirm checks the target
 * location, loads the open putaway detail lines, splits the quantity across them in order, and
 * runs one putaway task per detail line. It then moves every processing task for those receipts
 * and SKUs to the target location, confirms them, and refreshes each receipt's putaway and receipt
 * status. GetPutawaySumQty returns the received and put-away totals for a set of receipts.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.Inputs;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.LPNStatusSC;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ViewModels.Receipt;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Customization.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BrirarioService : IBrirarioService
    {
        /// <summary>
        /// 上架确认
        /// </summary>
        public WebApiResult PutawayConfirm(List<ReceiptSimplifyDTO> ReceiptSimplifys, decimal qty, string loc, WHConfigQueryDTO wh, List<string> AllReceiptIds)
        {
            // The result starts as a success that is not finished; IS_FINISHED becomes "Y" only in
            // the final check against AllReceiptIds.
            WebApiResult result = new WebApiResult();
            result.EXEC_RESULT = "Y";
            result.IS_FINISHED = "N";
            if (string.IsNullOrEmpty(loc))
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = "请输入货位";
                return result;
            }

            // wh is passed by ref, so this call may replace the warehouse config used by every
            // later call that takes wh.
            var container = UnityTool.GetUnityContainer(ref wh);
            var tp_task_de_repo = container.Resolve<CrudRepository<putaway_task_detail>>();
            var receipt_repo = container.Resolve<CrudRepository<Model.Models.receipt>>();
            var putaway_detail_repo = container.Resolve<CrudRepository<Model.Models.putaway_detail>>();
            var db = container.Resolve<CrudRepositoryBase>();
            var _inboundFunction = container.Resolve<InboundFunction>();
            var _incommonmethod = container.Resolve<InboundCommonMethod>();
            var uw = container.Resolve<UnitOfWork<scmwmsContext>>();
            var _inboundService = container.Resolve<InboundInfoService>();

            // Keeps the first entry for each receipt and SKU pair, so a duplicated pair cannot be
            // given quantity twice.
            ReceiptSimplifys = ReceiptSimplifys.GroupBy(g => new { g.Receiptid, g.Skuid })
    .Select(s => s.First()).ToList();

            List<string> receiptids = ReceiptSimplifys.Select(x => x.Receiptid).Distinct().ToList();
            List<string> skuids = ReceiptSimplifys.Select(x => x.Skuid).Distinct().ToList();
            List<string> ownerids = ReceiptSimplifys.Select(x => x.Ownerid).Distinct().ToList();
            // A location that is missing, not active ("Y") or not in "OK" status stops the call
            // before any data is read or changed.
            var locentity = db.GetByID<location>(loc);
            if (locentity == null)
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = string.Format(C.R("WebApiService_000058"), loc);
                return result;
            }
            if (locentity.IS_ACTIVE != "Y")
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = "目标货位" + loc + "未启用";
                return result;
            }
            if (locentity.STATUS != "OK")
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = "目标货位" + loc + "状态有误";
                return result;
            }

            // From here on loc holds the stored LOC value, so the later comparison with TO_LOC
            // uses the stored form rather than the typed input.
            loc = locentity.LOC;

            #region 
            SearchParameters p = new SearchParameters();
            // The page size is set to the maximum so that paging cannot drop any matching putaway
            // lines.
            p.PageInfo.PageSize = Int32.MaxValue;

            // 只查询未完成的数据
            p.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "PT_STATUS_SC",
                Method = QueryMethod.NotIn,
                Value = new int[] { PutawayStatus.Closed, PutawayStatus.Complete }
            });
            p.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "RECEIPT_ID",
                Method = QueryMethod.In,
                Value = receiptids
            });
            p.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "SKU_ID",
                Method = QueryMethod.In,
                Value = skuids
            });

            // Besides the status, receipt and SKU filters, only lines with received quantity still
            // above put-away quantity are kept, so each remaining line has an open balance.
            List<putaway_detail> pds = uw.DataContext.putaway_detail.AsNoTracking()
        .Where(p.QueryModel, "")
        .Where(w => w.RECEIVED_QTY > w.PUTAWAY_QTY)
        .ToList();
            #endregion

            // 组装任务对象
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            // With no open lines, no new tasks are built, but the existing processing tasks below
            // are still confirmed.
            if (pds != null && pds.Any())
            {
                List<putaway_task_detail> item = new List<putaway_task_detail>();
                foreach (ReceiptSimplifyDTO s in ReceiptSimplifys)
                {
                    // Pairs are filled in input order until the quantity runs out; any quantity
                    // above the total open balance is not placed anywhere.
                    if (qty <= 0) break;
                    var shs = pds.Where(x => x.RECEIPT_ID == s.Receiptid && x.SKU_ID == s.Skuid).ToList();
                    if (shs != null && shs.Any())
                    {
                        foreach (var sp in shs)
                        {
                            putaway_task_detail task = new putaway_task_detail();
                            WmsAutoMapper.Mapper.Map(sp, task);

                            task.PT_LINE_ID = sp.LINE_ID;
                            task.TO_LOC = loc;
                            task.SUGGEST_LOC = loc;

                            // 获取未上架平衡的数量
                            task.PUTAWAY_QTY = CommonMethod.GetDecReduce(sp.RECEIVED_QTY, sp.PUTAWAY_QTY);
                            // Each line takes the smaller of its open balance and the quantity
                            // left. For example, qty 10 against open balances of 6 and 8 gives
                            // tasks of 6 and 4, and qty ends at 0.
                            if (task.PUTAWAY_QTY > qty)
                            {
                                task.PUTAWAY_QTY = qty;
                                qty = 0;
                            }
                            else
                            {
                                qty -= task.PUTAWAY_QTY.GetValueOrDefault();
                            }
                            item.Add(task);
                            // Stops within the current pair once the quantity is used up; the
                            // outer check then skips the remaining pairs.
                            if (qty <= 0) break;
                        }
                    }
                }

                // 每个明细 执行一个上架任务
                foreach (var s in item.GroupBy(g => new { g.RECEIPT_ID, g.RECEIPT_LINE_ID, g.PT_LINE_ID }))
                {
                    // Tasks are grouped by receipt, receipt line and putaway line, so each putaway
                    // detail line gets a single task execution holding all of its split
                    // quantities.
                    try
                    {
                        // pd 永远只有一个
                        putaway_detail pd = pds.First(w => w.RECEIPT_ID == s.Key.RECEIPT_ID && w.RECEIPT_LINE_ID == s.Key.RECEIPT_LINE_ID && w.LINE_ID == s.Key.PT_LINE_ID);
                        // If one group throws, the groups after it are not run and the call
                        // returns "N" with the exception message, skipping the confirm and status
                        // steps.
                        _inboundFunction.ExecutePutawayTask(s.Key.RECEIPT_ID, pd, s.ToList(), user.UserID, wh);
                    }
                    catch (Exception e)
                    {
                        result = new WebApiResult();
                        result.EXEC_RESULT = "N";
                        result.ERROR_MSG = e.Message;
                        return result;
                    }
                }
            }
            List<WebApiResult> webResult = new List<WebApiResult>();

            //查询待上架指令进行上架
            List<putaway_task_detail> putawayTaskDetails = tp_task_de_repo.GetByQuery(w =>
            receiptids.Contains(w.RECEIPT_ID) && skuids.Contains(w.SKU_ID)
            && w.PT_STATUS_SC == SCM.WMS7.DTO.Enum.PutawayStatus.Processing, true).OrderBy(x => x.RECEIPT_DATE).ToList();

            // The query above takes every processing task for these receipts and SKUs, not only
            // the ones created here, ordered by receipt date.
            List<putaway_task_detail> taskDetails = new List<putaway_task_detail>();
            if (putawayTaskDetails != null && putawayTaskDetails.Any())
            {
                foreach (var taskDetail in putawayTaskDetails)
                {
                    // A task aimed at another location is redirected to loc through a manual
                    // putaway task, and the redirected task is the one that gets confirmed.
                    if (taskDetail.TO_LOC != loc)
                    {
                        var putawayDetail = putaway_detail_repo.GetByID(taskDetail.RECEIPT_ID, taskDetail.PT_LINE_ID);
                        var ptTaskDetail = _inboundService.ManualPutawayTask(putawayDetail, taskDetail, loc);
                        taskDetails.Add(ptTaskDetail);
                    }
                    else
                    {
                        taskDetails.Add(taskDetail);
                    }
                    // For serial-controlled owner and SKU pairs, the serial inventory is moved to
                    // loc. The LPN is passed only when it has a real value, otherwise an empty
                    // list is passed.
                    if ("Y".Equals(_inboundFunction.checkSerailControl(container, taskDetail.OWNER_ID, taskDetail.SKU_ID)))
                    {
                        _inboundFunction.ExecutePutawayTaskUpdateInvSerial(container, taskDetail.RECEIPT_ID, taskDetail.SKU_ID, string.IsNullOrEmpty(CommonMethod.GetRealString(taskDetail.LPN_ID)) ? new List<string>() : new List<string> { taskDetail.LPN_ID }, taskDetail.CASE_ID, loc, null);
                    }
                }
            }
            // Each returned sync result carries IS_OK and ERROR_MSG for one confirmation.
            var syncResults = _inboundFunction.ExecutePutawayLineConfirm(taskDetails, wh);

            // Receipt statuses are refreshed before the failure check, so they reflect whatever
            // was confirmed even when the call then returns "N".
            receiptids.ForEach(item =>
            {
                _inboundFunction.UpdateReceiptPTStatus(item, wh);
                _incommonmethod.UpdateReceiptStatusAsync(item, SCM.WMS7.DTO.Enum.ReceiptStep.Putaway, wh);
            });

            // Only the first failed confirmation's message is reported.
            if (syncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = syncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
                webResult.Add(result);
            }
            // webResult holds at most the one failure added above, so the joined ID is empty and
            // the message is that single error.
            if (webResult.Count > 0)
            {
                result = new WebApiResult();
                result.ID = string.Join(";", webResult.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID).ToArray());
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = string.Join(";", webResult.Where(f => f.EXEC_RESULT == "N").Select(s => s.ERROR_MSG).ToArray());
                return result;
            }
            // The receipts are reloaded so that the status check below reads the values just
            // written rather than cached entities.
            receipt_repo.ReloadAll();
            var rs = receipt_repo.GetByIDs(x => x.RECEIPT_ID, AllReceiptIds, false);
            // Finished means every receipt in AllReceiptIds is Complete, which can include
            // receipts outside this call's list. An empty AllReceiptIds also counts as finished.
            var us = rs.FirstOrDefault(x => (x.PT_STATUS_SC != SCM.WMS7.DTO.Enum.PutawayStatus.Complete));
            if (us == null)
            {
                result.IS_FINISHED = "Y";
            }
            return result;
        }

        /// <summary>
        /// Returns an anonymous object with the total received quantity and total put-away quantity
        /// over all putaway detail lines of the given receipts. Both totals are zero when no lines
        /// match.
        /// </summary>
        public object GetPutawaySumQty(List<string> ids)
        {
            var dtodetail = _repo.GetByQuery<putaway_detail>(q => ids.Contains(q.RECEIPT_ID)).ToList();
            return new
            {
                TOTAL_QTY = dtodetail.Sum(s => s.RECEIVED_QTY),
                TOTAL_TASK_QTY = dtodetail.Sum(s => s.PUTAWAY_QTY),
            };
        }

    }
}
