/*
 * Handles replenishment tasks: it checks that their templates exist, checks whether their
 * quantities may be edited, sets the target LPN to "N/A" at locations flagged IS_LOSE_ID, builds a
 * split-off replenishment for a remaining quantity, and credits a finished replenishment's
 * quantity to the wave pick details waiting on it. The two check methods share
 * replenshmentTemplates, keyed by template id. CheckEditReplenishmentQuantitySetting reads that
 * map by index, so CheckReplenishmentTemplateExist must run first if a missing id should give a
 * BusinessException. UpdateWavePickTaskStatus saves detail progress, then parent task status, then
 * ALLOCATED_QTY changes per inventory row, and commits them together.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Web;
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InvLog;
using SCM.WMS7.DTO.InvLot;
using SCM.WMS7.DTO.InvLotLoc;
using SCM.WMS7.DTO.InvLotLocLpn;
using SCM.WMS7.DTO.InvLpn;
using SCM.WMS7.DTO.InvPickTask;
using SCM.WMS7.DTO.InvPickTaskDetail;
using SCM.WMS7.DTO.Obd;
using SCM.WMS7.First.KitChecking;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        private void CheckReplenishmentTemplateExist(List<replenishment> replenishmentList)
        {
            // Gathers every template id that is not a key of replenshmentTemplates and passes it
            // to Plain with a comma separator; a missing id shared by several replenishments is
            // listed once per replenishment.
            var notExistIdsStr = replenishmentList.Where(w => !replenshmentTemplates.Keys.Contains(w.REPLENISHMENT_TEMPLATE_ID))
                           .Select(s => s.REPLENISHMENT_TEMPLATE_ID).Plain(",");

            // An empty list, or one whose ids all exist, gives an empty string, so nothing is
            // thrown.
            if (!string.IsNullOrEmpty(notExistIdsStr))
            {
                throw new BusinessException("补货模板不存在[" + notExistIdsStr + "]");
            }

        }

        private void UpdateToLpnByLoc(CrudRepositoryBase repo, replenishment r)
        {
            // If no location is found for TO_LOC, TO_LPN_ID is left as it was.
            var loc = repo.GetByID<location>(r.TO_LOC);

            if (loc != null && loc.IS_LOSE_ID == "Y")
            {
                r.TO_LPN_ID = "N/A";
            }
        }

        private replenishment OrganizationSplitReplenishment(replenishment newReplenishment, replenishment oldReplenishment)
        {
            // Starts from a copy of the old replenishment, so any field not reset below keeps the
            // old value.
            var old = oldReplenishment.MapData<replenishment, replenishment>(isEmptyNull: false);

            // The copy gets a new id from the number generator and keeps the old id in
            // ORIGINAL_REPLENISHMENT_ID. UpdateWavePickTaskStatus uses that link to find pick
            // details created for the original.
            old.REPLENISHMENT_ID = _nextNumberGenService.GenNextNumStr("REPLENISHMENT");
            old.ORIGINAL_REPLENISHMENT_ID = oldReplenishment.REPLENISHMENT_ID;
            // The split carries only the part of the new replenishment that is not yet confirmed.
            // For example, task qty 10 with 6 confirmed gives REP_TASK_QTY and REP_QTY of 4, with
            // 0 confirmed.
            old.REP_TASK_QTY = newReplenishment.REP_TASK_QTY - newReplenishment.REP_CONFIRM_QTY;
            old.REP_QTY = old.REP_TASK_QTY;
            old.REP_CONFIRM_QTY = 0;
            old.REPLENISHMENT_STATUS_SC = oldReplenishment.REPLENISHMENT_STATUS_SC;
            // Move id, executor and execute date are cleared, so the split starts as not yet
            // executed.
            old.MOVE_ID = "";
            old.IS_PRINT = oldReplenishment.IS_PRINT;

            old.FROM_LPN_ID = oldReplenishment.FROM_LPN_ID;
            old.TO_LPN_ID = oldReplenishment.TO_LPN_ID;
            old.EXECUTE_BY = null;
            old.EXECUTE_DATE = null;
            AutoFillModelData<replenishment>(old, true);

            return old;
        }

        private void CheckEditReplenishmentQuantitySetting(replenishment r, string isSplit)
        {
            // Throws only if all three hold: this is not a split, the task and replenish
            // quantities differ (a null counts as 0), and the template forbids editing the
            // quantity. The indexer also throws if the template id is missing from the map.
            if (isSplit != "Y" && r.REP_TASK_QTY.GetValueOrDefault() != r.REP_QTY.GetValueOrDefault() && !replenshmentTemplates[r.REPLENISHMENT_TEMPLATE_ID].IsAllowEditReplenishmentQuantity())
            {
                throw new BusinessException(string.Format(C.R("补货模板[{0}]补货数量与补货确认数量不一致"), r.REPLENISHMENT_TEMPLATE_ID));
            }
        }

        public void UpdateWavePickTaskStatus(replenishment replenishment, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // When replenishment tasks do not put stock up into inventory, no pick detail is
            // touched and nothing is committed.
            if (!unity.Resolve<InvFunction>().WhetherReplenishmentTaskesUpInventory(unity))
            {
                return;
            }

            var repo = unity.Resolve<CrudRepositoryBase>();

            // A split replenishment credits the same pick details as the one it came from.
            var replenishmentId = !string.IsNullOrEmpty(replenishment.ORIGINAL_REPLENISHMENT_ID) ? replenishment.ORIGINAL_REPLENISHMENT_ID : replenishment.REPLENISHMENT_ID;
            // WAVE_PICK_TASK_DETAIL_UDF1 holds, as text, the quantity already credited to a
            // detail. Only details not yet Completed whose PICKED_QTY is still above that amount
            // are loaded.
            var tasks = repo.GetByQuery<wave_pick_task_detail>(d => d.REPLENISHMENT_TASK_ID == replenishmentId && d.REPLENISHMENT_STATUS != WavePickTaskReplenishmentTaskStatus.Completed.ToString())
                                    .Where(d => d.PICKED_QTY > d.WAVE_PICK_TASK_DETAIL_UDF1.ConverDecimal(0)).ToList();

            if (tasks != null && tasks.Count > 0)
            {
                var currentCompletedTaskDetailGuidList = new List<string>();
                var currentQty = replenishment.REP_QTY;

                // The amount to spread is capped at the total still owed. For example, with
                // REP_QTY 15 and details owing 5 and 8, the total is 13, so needAddQty is 13.
                var totalQty = tasks.Sum(p => p.PICKED_QTY - p.WAVE_PICK_TASK_DETAIL_UDF1.ConverDecimal(0));

                // 当前需要增加的数量
                decimal? needAddQty = currentQty >= totalQty ? totalQty : currentQty;
                var moveInvDetails = new Dictionary<string, inv_move_pick_detail>();
                var locIds = tasks.Select(n => n.PICK_LOC).Distinct().ToList();
                var locs = repo.GetByQuery<location>(n => locIds.Contains(n.LOC));

                foreach (var pickTask in tasks)
                {
                    decimal currentQtyTmp = pickTask.WAVE_PICK_TASK_DETAIL_UDF1.ConverDecimal(0);

                    var leftQty = pickTask.PICKED_QTY - currentQtyTmp;
                    if (leftQty != 0)
                    {
                        // Each detail takes the smaller of what it still owes and what is left to
                        // spread. With REP_QTY 7 and details owing 5 and 8, the first gets 5 and
                        // becomes Completed. The second gets 2, so its UDF1 rises by 2 and it
                        // stays Processing.
                        var number = needAddQty >= leftQty ? (decimal)leftQty : (decimal)needAddQty;
                        // 当前已修改数量
                        currentQtyTmp = (decimal)(currentQtyTmp + number);
                        // 更新拣货任务
                        pickTask.WAVE_PICK_TASK_DETAIL_UDF1 = currentQtyTmp.ToString();
                        if (pickTask.PICKED_QTY == currentQtyTmp)
                        {
                            pickTask.REPLENISHMENT_STATUS = WavePickTaskReplenishmentTaskStatus.Completed.ToString();
                            // GUIDs completed in this call are recorded so the later no-tracking
                            // query leaves them out, because that query reads database rows, not
                            // these changes.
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
                        // Uses the same "N/A" rule as UpdateToLpnByLoc, so the inventory key
                        // matches the way stock is held at that location.
                        if (pickLoc != null && pickLoc.IS_LOSE_ID == "Y")
                        {
                            lpnId = "N/A";
                        }

                        // Details with the same owner, SKU, lot, location, LPN and case are merged
                        // into one entry, so each inventory row gets one quantity update.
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

                        // Stops as soon as the replenished quantity is used up. The remaining
                        // details keep what they already had.
                        needAddQty -= number;
                        if (needAddQty <= 0)
                        {
                            break;
                        }
                    }
                }

                var wavePickTaskIdList = tasks.Select(t => t.TASK_ID).Distinct().ToList();
                var wavePickTasks = repo.GetByIDs<wave_pick_task>(t => t.TASK_ID, wavePickTaskIdList);

                // Loads the other replenishment-linked details of the affected parent tasks,
                // leaving out those completed above, to decide whether each parent is now
                // finished.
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
                    // A parent is skipped while any of its other linked details is not Completed.
                    // A parent with no other linked details is marked Completed.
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
                    // row matched by location, LPN, case and lot.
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
                // The commit happens only on this branch; when no pick detail qualifies, this
                // method commits nothing.
                unitOfWork.Commit();
            }

        }
    }
}
