/*
 * Implements replenishment-task helpers for the inventory service. They load and check
 * replenishment templates, split a partly confirmed task into a new task for the rest, and enforce
 * which edits a template permits. After a replenishment they allocate its stock to a linked
 * shipping order line and release the wave pick task details that wait on it.
 * PreReplenshmentLoadData fills the shared replenshmentTemplates dictionary, which
 * CheckReplenishmentTemplateExist and CheckEditReplenishmentQuantitySetting read, so it must run
 * first for the same task list. Services and repositories come from the IWmsWorkContext, and
 * CreateAndConfirm, AutoAllocate and UpdateWavePickTaskStatus each commit their own changes.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Resource;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Consts;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract;
using SCM.WMS7.CORE_BLL;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Resource;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Client;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.ProcessorHelper;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Common.ShardingDb;
using SCM.WMS7.Service.Common.SqlBuilder;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Work;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// Templates keyed by REPLENISHMENT_TEMPLATE_ID. This is instance state that each
        /// PreReplenshmentLoadData call replaces, so the checks see whatever the most recent load
        /// put here.
        /// </summary>
        private Dictionary<string, replenishment_template> replenshmentTemplates { get; set; }

        /// <summary>
        /// Gathers, through Plain(","), the template IDs of tasks that have no loaded template, and
        /// throws with them in the message if there are any.
        /// </summary>
        private void CheckReplenishmentTemplateExist(List<replenishment> replenishmentList)
        {
            var loadReplenishmentInvalidTemplate = replenishmentList.Where(w => !replenshmentTemplates.Keys.Contains(w.REPLENISHMENT_TEMPLATE_ID)).Select(s => s.REPLENISHMENT_TEMPLATE_ID).Plain(",");
            // An empty result means every task's template was found by the last load.
            if (!string.IsNullOrEmpty(loadReplenishmentInvalidTemplate))
            {
                throw new BusinessException(@"补货模板不存在[" + loadReplenishmentInvalidTemplate + "]");
            }
        }

        /// <summary>
        /// Queries each distinct template ID once and rebuilds the shared dictionary. IDs with no
        /// row get no entry, which CheckReplenishmentTemplateExist then reports.
        /// </summary>
        private void PreReplenshmentLoadData(IWmsWorkContext unity, List<replenishment> replenishmentList)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var templateIds = replenishmentList.Select(s => s.REPLENISHMENT_TEMPLATE_ID).Distinct().ToList();
            replenshmentTemplates = repo.GetByQuery<replenishment_template>(a => templateIds.Contains(a.REPLENISHMENT_TEMPLATE_ID)).ToDictionary(t => t.REPLENISHMENT_TEMPLATE_ID, v => v);
        }


        /// <summary>
        /// Changes the task in memory only. When the target location has IS_LOSE_ID "Y", the target
        /// LPN becomes "N/A". A missing location or any other flag keeps TO_LPN_ID as it is.
        /// </summary>
        private void UpdateToLpnByLoc(CrudRepositoryBase repo, replenishment r)
        {
            var loc = repo.GetByID<location>(r.TO_LOC);
            if (loc != null && loc.IS_LOSE_ID == "Y")
            {
                r.TO_LPN_ID = "N/A";
            }
        }


        /// <summary>
        /// 创建并确认按单分配的批次
        /// </summary>
        /// <param name ="unity"></ param >
        /// < param name="invMove"></ param >
        /// < param name="details"></ param >
        public void CreateAndConfirm(IWmsWorkContext unity, InvMoveEditDTO invMove, List<InvMoveDetailEditDTO> details)
        {
            // SetData comes before AddDetails so the details are added to this move. The first
            // result marked IS_OK "N" aborts with its message and code, before anything is
            // completed or committed.
            var service = unity.Resolve<InvMoveService>();
            service.SetData(invMove);
            var result = service.AddDetails(details).FirstOrDefault(n => n.IS_OK == "N");
            if (result != null)
            {
                throw new BusinessException(result.ERROR_MSG, result.ERROR_MSG_CODE);
            }
            // The commit runs only after the added details are completed, so a failure in either
            // step skips it.
            service.AddComplatedDetails();
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }



        /// <summary>
        /// 根据原补货信息，生成新的补货信息
        /// </summary>
        /// <param name="newReplenishment"></param>
        /// <param name="oldReplenishment"></param>
        /// <returns></returns>
        private replenishment OrganizationSplitReplenishment(replenishment newReplenishment, replenishment oldReplenishment)
        {
            // Starts from a MapData copy of the old task, then overrides its identity, link and
            // quantity fields.
            replenishment replenishment = oldReplenishment.MapData(new replenishment(), null, "", false, false, true, false);
            replenishment.REPLENISHMENT_ID = _nextNumberGenService.GenNextNumStr("REPLENISHMENT");
            replenishment.ORIGINAL_REPLENISHMENT_ID = oldReplenishment.REPLENISHMENT_ID;
            // The new task carries the part not yet confirmed. For example, REP_TASK_QTY 10 with
            // REP_CONFIRM_QTY 6 gives a new task of 4, with REP_QTY also 4 and nothing confirmed.
            replenishment.REP_TASK_QTY = newReplenishment.REP_TASK_QTY - newReplenishment.REP_CONFIRM_QTY;
            replenishment.REP_QTY = replenishment.REP_TASK_QTY;
            replenishment.REP_CONFIRM_QTY = 0;
            replenishment.REPLENISHMENT_STATUS_SC = oldReplenishment.REPLENISHMENT_STATUS_SC;
            // The move link and executor fields are cleared so the split task can be executed on
            // its own. ORIGINAL_REPLENISHMENT_ID points back to the source task.
            replenishment.MOVE_ID = "";
            replenishment.IS_PRINT = (oldReplenishment.IS_PRINT);
            replenishment.FROM_LPN_ID = oldReplenishment.FROM_LPN_ID;
            replenishment.TO_LPN_ID = oldReplenishment.TO_LPN_ID;
            replenishment.EXECUTE_BY = null;
            replenishment.EXECUTE_DATE = null;
            AutoFillModelData(replenishment);
            return replenishment;
        }



        /// <summary>
        /// 检查允许修改参数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="r"></param>
        /// <param name="toloc"></param>
        /// <param name="options"></param>
        private void CheckEditSetting(IWmsWorkContext unity, replenishment r, string toloc, ReplenishmentOptions options)
        {
            // A missing template, or one with no edit limit, allows every change.
            var template = unity.Resolve<CrudRepositoryBase>().GetByID<replenishment_template>(r.REPLENISHMENT_TEMPLATE_ID);
            if (template == null)
            {
                return;
            }
            if (template.IsEditNoLimit())
            {
                return;
            }
            // A target location change counts only when a non-empty location is given that differs
            // from the task's current TO_LOC.
            if (!string.IsNullOrEmpty(toloc) && toloc != r.TO_LOC && !template.IsAllowEditToLoc())
            {
                throw new BusinessException(string.Format(C.R("波次模板[{0}]不允许修改至货位"), r.REPLENISHMENT_TEMPLATE_ID));
            }
            // Both LPNs go through GetRealString before the comparison, so only a real change to
            // the source LPN needs IsAllowEditFromLpn.
            if (options != null && !string.IsNullOrEmpty(options.FromLpnId) && options.FromLpnId.GetRealString() != r.FROM_LPN_ID.GetRealString() && !template.IsAllowEditFromLpn())
            {
                throw new BusinessException(string.Format(C.R("波次模板[{0}]不允许修改来源LPN"), r.REPLENISHMENT_TEMPLATE_ID));
            }
        }

        private void CheckEditReplenishmentQuantitySetting(replenishment r, string isSplit)
        {
            // Splitting (isSplit "Y") or equal task and planned quantities (null read as 0) need
            // no permission. For example, REP_QTY 10 with REP_TASK_QTY 8 and no split requires
            // IsAllowEditReplenishmentQuantity.
            if (isSplit == "Y" || r.REP_TASK_QTY.GetValueOrDefault() == r.REP_QTY.GetValueOrDefault())
            {
                return;
            }

            // Reads the shared dictionary by key, so the template must already be loaded and its
            // presence checked by CheckReplenishmentTemplateExist.
            if (!replenshmentTemplates[r.REPLENISHMENT_TEMPLATE_ID].IsAllowEditReplenishmentQuantity())
            {
                throw new BusinessException(string.Format(C.R("补货模板[{0}]补货数量与补货确认数量不一致"), r.REPLENISHMENT_TEMPLATE_ID));
            }
        }


        private void CheckReplenishmentLpnInvQty(IWmsWorkContext unity, replenishment r, ReplenishmentOptions options)
        {
            // Only a changed source LPN is checked, and only when the task's UOM resolves to pack
            // level "4". Any other UOM, or none, returns early.
            if (options != null && !string.IsNullOrEmpty(options.FromLpnId) && options.FromLpnId.GetRealString() != r.FROM_LPN_ID.GetRealString())
            {
                var skuService = unity.Resolve<ISkuPackService>();
                // Init must precede GetPackByUom so the UOM lookup uses this task's pack.
                skuService.Init(r.PACK_ID);
                var packDetail = skuService.GetPackByUom(r.UOM_ID);
                if (packDetail == null || packDetail.PACK_LEVEL != "4")//不是箱的补货，无需检查修改后库存是否正确
                {
                    return;
                }

                var repo = unity.Resolve<CrudRepositoryBase>();
                // Reads only the new LPN's rows with positive stock, and projects just the two
                // quantities the checks need.
                var inventoryList = repo.GetQueryableByQuery<vinventory>(n => n.LPN_ID == options.FromLpnId && n.INV_QTY > 0, false).Select(n => new { INV_QTY = n.INV_QTY, AVAILABLE_QTY = n.AVAILABLE_QTY }).ToList();
                // A row whose INV_QTY exceeds AVAILABLE_QTY means part of the LPN is already
                // taken, so it cannot serve this task as a whole.
                if (inventoryList.Any(n => n.INV_QTY > n.AVAILABLE_QTY))
                {
                    throw new BusinessException(string.Format(C.R("托盘[{0}]库存量被占用"), options.FromLpnId));
                }
                // The whole LPN must equal the task quantity. Rows of 6 and 4 pass for
                // REP_TASK_QTY 10 but fail for 12. An LPN with no stock sums to 0.
                var totalQty = inventoryList.Sum(n => n.INV_QTY);
                if (totalQty != r.REP_TASK_QTY)
                {
                    throw new BusinessException(string.Format(C.R("托盘[{0}]库存量[{1}]不等于补货量[{2}]"), options.FromLpnId, inventoryList.Sum(n => n.INV_QTY), r.REP_TASK_QTY));
                }
            }
        }


        /// <summary>
        /// 补货任务始补货分配替换拣货
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="r"></param>
        /// <param name="picks"></param>
        private void AutoAllocate(IWmsWorkContext unity,replenishment r , List<inv_move_pick_detail> picks)
        {
            //判断是否需要将该补货任务补货分配给出库单
            if (!string.IsNullOrEmpty(r.SHIPPING_ORDER_ID) && r.ORDER_LINE_ID!=null )
            {
                // Any failure inside is logged and swallowed, so a failed allocation does not
                // abort the replenishment that triggered it.
                try
                {
                    var repo = unity.Resolve<CrudRepositoryBase>();
                    var lineId = r.ORDER_LINE_ID.Value;
                    var od = repo.Get<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == r.SHIPPING_ORDER_ID && n.LINE_ID == lineId);
                    // A missing line, or one that is closed or cancelled, gets no allocation.
                    if (od == null || od.ORDER_STATUS_SC.IsIn(new[] { CommonStatus.Closed, CommonStatus.Cancelled }))
                    {
                        return;
                    }
                    // The open quantity is ordered minus allocated, picked and shipped, and a null
                    // in any term makes it 0. For example, 100 − 30 − 20 − 10 leaves 40 to
                    // allocate.
                    var unallocateQty = (((od.ORDER_QTY - od.ALLOCATED_QTY) - od.PICKED_QTY) - od.SHIPPED_QTY).GetValueOrDefault();
                    if (unallocateQty <= 0)
                    {
                        return;
                    }
                    var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                    // The order is registered before GetOrderProcess and SetRelatedData so both
                    // work on this order.
                    cacheShippingOrderRelatedData.Register(r.SHIPPING_ORDER_ID);
                    //预包不需要补货分配
                    if (cacheShippingOrderRelatedData.GetOrderProcess().IS_ORDER_STOCKUP == "Y")
                        return;

                    unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var unitWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    // The processor is set to ignore order status and use the new update path
                    // before it generates picks.
                    var allocationProcessor = unity.Resolve<AllocationProcessor>();
                    allocationProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    allocationProcessor.SetIsProcessIgnoreStatus(true);
                    allocationProcessor.IsUsedNewUpdateOrder = true;
                    // Builds search parameters from the move details that match inventory on LOT,
                    // target LOC, LPN_ID and CASE_ID. Allocation therefore draws only on stock at
                    // the replenishment's destinations.
                    var searchparam = picks.BuildKeyOrGroupSearchParameters((field, d) =>
                    {
                        switch (field)
                        {
                            case "LOT":
                                return d.LOT;
                            case "LOC":
                                return d.TO_LOC;
                            case "LPN_ID":
                                return d.LPN_ID;
                            default:
                                return d.CASE_ID;
                        }
                    }, true, "LOT", "LOC", "LPN_ID", "CASE_ID");
                   
                    var invents = repo.GetByPage<vinventory>(searchparam, sqlWhere: "").ToList();
                    // Generates picks for this single order line, capped at its open quantity.
                    var pickList = allocationProcessor.GenerateShippingPickDetails(new List<shipping_order_detail>() { od }, invents, unallocateQty, false);
                    allocationProcessor.SetProcessData(pickList);
                    // Exceute applies the picks to the order, and the wrapped unit of work commits
                    // them apart from the caller's commit.
                    allocationProcessor.Exceute(r.SHIPPING_ORDER_ID);
                    unitWrap.Commit();
                }
                catch(Exception ex)
                {
                    // The message appends the exception text to the task ID.
                    LogEx.LogInfo($"补货任务[{r.REPLENISHMENT_ID}]触发自动分配失败"+ex.Message);
                }
            }
        }

        public void UpdateWavePickTaskStatus(replenishment replenishment, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // Returns without changes when the InvFunction check returns false.
            if (!unity.Resolve<InvFunction>().WhetherReplenishmentTaskesUpInventory(unity))
            {
                return;
            }

            var repo = unity.Resolve<CrudRepositoryBase>();

            // A split task is matched through its original ID, because the pick details are linked
            // by REPLENISHMENT_TASK_ID to that ID.
            var replenishmentId = !string.IsNullOrEmpty(replenishment.ORIGINAL_REPLENISHMENT_ID) ? replenishment.ORIGINAL_REPLENISHMENT_ID : replenishment.REPLENISHMENT_ID;
            // WAVE_PICK_TASK_DETAIL_UDF1 stores, as text, the quantity already released per
            // detail, read as 0 when ConverDecimal falls back to its default. Only details that
            // are not Completed and have PICKED_QTY above that amount are kept.
            var tasks = repo.GetByQuery<wave_pick_task_detail>(d => d.REPLENISHMENT_TASK_ID == replenishmentId && d.REPLENISHMENT_STATUS != WavePickTaskReplenishmentTaskStatus.Completed.ToString())
                                    .Where(d => d.PICKED_QTY > d.WAVE_PICK_TASK_DETAIL_UDF1.ConverDecimal(0)).ToList();

            if (tasks != null && tasks.Count > 0)
            {
                var currentCompletedTaskDetailGuidList = new List<string>();
                var currentQty = replenishment.REP_QTY;

                // Total still outstanding across the selected details.
                var totalQty = tasks.Sum(p => p.PICKED_QTY - p.WAVE_PICK_TASK_DETAIL_UDF1.ConverDecimal(0));

                // 当前需要增加的数量
                decimal? needAddQty = currentQty >= totalQty ? totalQty : currentQty;
                // The release amount is the smaller of REP_QTY and that total. For example,
                // REP_QTY 8 against outstanding details of 5 and 6 releases 8.
                var moveInvDetails = new Dictionary<string, inv_move_pick_detail>();
                var locIds = tasks.Select(n => n.PICK_LOC).Distinct().ToList();
                var locs = repo.GetByQuery<location>(n => locIds.Contains(n.LOC));

                // Details are filled in query order. With 8 to release, a detail needing 5 gets 5
                // and completes, the next needing 6 gets 3 and stays Processing, and then the loop
                // stops.
                foreach (var pickTask in tasks)
                {
                    decimal currentQtyTmp = pickTask.WAVE_PICK_TASK_DETAIL_UDF1.ConverDecimal(0);

                    var leftQty = pickTask.PICKED_QTY - currentQtyTmp;
                    if (leftQty != 0)
                    {
                        // Each detail takes the lesser of its own remainder and what is left to
                        // release.
                        var number = needAddQty >= leftQty ? (decimal)leftQty : (decimal)needAddQty;
                        // 当前已修改数量
                        currentQtyTmp = (decimal)(currentQtyTmp + number);
                        // 更新拣货任务
                        pickTask.WAVE_PICK_TASK_DETAIL_UDF1 = currentQtyTmp.ToString();
                        // Fully released details are marked Completed and remembered, so the
                        // header check below skips them.
                        if (pickTask.PICKED_QTY == currentQtyTmp)
                        {
                            pickTask.REPLENISHMENT_STATUS = WavePickTaskReplenishmentTaskStatus.Completed.ToString();
                            currentCompletedTaskDetailGuidList.Add(pickTask.GUID);
                        }
                        else
                        {
                            pickTask.REPLENISHMENT_STATUS = WavePickTaskReplenishmentTaskStatus.Processing.ToString();
                        }

                        AutoFillModelData<wave_pick_task_detail>(pickTask, true);
                        repo.Update(pickTask);

                        var lpnId = pickTask.LPN_ID;
                        var pickLoc = locs.FirstOrDefault(n => n.LOC == pickTask.PICK_LOC);
                        // Same rule as UpdateToLpnByLoc: a pick location with IS_LOSE_ID "Y" uses
                        // "N/A" as its LPN.
                        if (pickLoc != null && pickLoc.IS_LOSE_ID == "Y")
                        {
                            lpnId = "N/A";
                        }

                        // Details sharing owner, SKU, lot, location, LPN and case merge into one
                        // entry with a summed quantity.
                        string uniqueKey = CommonMethod.GenerateUniqueKey(pickTask.OWNER_ID, pickTask.SKU_ID, pickTask.LOT, pickTask.PICK_LOC, lpnId, pickTask.CASE_ID);
                        if (moveInvDetails.TryGetValue(uniqueKey, out var moveDetail))
                        {
                            moveDetail.MOVE_QTY += number;
                        }
                        else
                        {
                            moveInvDetails.Add(
                                uniqueKey,
                                new inv_move_pick_detail
                                {
                                    UPDATED_BY = UserSession.UserContext.GetLoginUser().UserID,
                                    WH_ID = replenishment.WH_ID,
                                    OWNER_ID = pickTask.OWNER_ID,
                                    SKU_ID = pickTask.SKU_ID,
                                    SKU_OWNER_ID = pickTask.OWNER_ID,
                                    LOT = pickTask.LOT,
                                    LOC = pickTask.PICK_LOC,
                                    LPN_ID = lpnId,
                                    CASE_ID = pickTask.CASE_ID,
                                    TO_LOC = pickTask.PICK_LOC,
                                    TO_LPN_ID = lpnId,
                                    TO_CASE_ID = pickTask.CASE_ID,
                                    MOVE_QTY = number,
                                }
                            );
                        }

                        // Stops once everything has been released, so later details stay
                        // unchanged.
                        needAddQty -= number;
                        if (needAddQty <= 0)
                        {
                            break;
                        }
                    }
                }

                // Loads the headers of every touched task. A header completes when it has no other
                // replenishment-linked details or all of them are Completed.
                var wavePickTaskIdList = tasks.Select(t => t.TASK_ID).Distinct().ToList();
                var wavePickTasks = repo.GetByIDs<wave_pick_task>(t => t.TASK_ID, wavePickTaskIdList);

                // Details completed in this call are excluded. Their new status is not yet saved,
                // and this untracked query reads saved values.
                var details = repo.GetQueryableByQuery<wave_pick_task_detail>(d => wavePickTaskIdList.Contains(d.TASK_ID) && !currentCompletedTaskDetailGuidList.Contains(d.GUID) && !String.IsNullOrEmpty(d.REPLENISHMENT_TASK_ID))
                                .AsNoTracking()
                                .Select(d => new
                                {
                                    d.TASK_ID,
                                    d.GUID,
                                    d.REPLENISHMENT_STATUS
                                }).ToList();

                foreach (var wavePickTask in wavePickTasks)
                {
                    var taskDetails = details.Where(d => d.TASK_ID == wavePickTask.TASK_ID).ToList();
                    if (taskDetails.Count != 0 && !taskDetails.All(d => d.REPLENISHMENT_STATUS == WavePickTaskReplenishmentTaskStatus.Completed.ToString()))
                        continue;

                    wavePickTask.REPLENISHMENT_STATUS = WavePickTaskReplenishmentTaskStatus.Completed.ToString();
                    AutoFillModelData<wave_pick_task>(wavePickTask, true);
                    repo.Update(wavePickTask);
                }

                foreach (var item in moveInvDetails)
                {
                    var moveInvDetail = item.Value;
                    // Applies each merged quantity to ALLOCATED_QTY of the inv_lot_loc_lpn_case
                    // row matching that location, LPN, case and lot.
                    unitOfWork.ExecuteUpdateQtySqlCommand(typeof(inv_lot_loc_lpn_case).Name,
                        new Dictionary<string, decimal>
                        {
                            { nameof(inv_lot_loc_lpn_case.ALLOCATED_QTY), moveInvDetail.MOVE_QTY.Value }
                        },
                        new Dictionary<string, string>
                        {
                            { nameof(inv_lot_loc_lpn_case.LOC), moveInvDetail.LOC },
                            { nameof(inv_lot_loc_lpn_case.LPN_ID), moveInvDetail.LPN_ID },
                            { nameof(inv_lot_loc_lpn_case.CASE_ID), moveInvDetail.CASE_ID },
                            { nameof(inv_lot_loc_lpn_case.LOT), moveInvDetail.LOT }
                        },
                        true);
                }
                // One commit covers the detail, header and inventory changes made above.
                unitOfWork.Commit();
            }

        }
    }
}
