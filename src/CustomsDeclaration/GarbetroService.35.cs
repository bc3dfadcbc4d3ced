/*
 * Assigns whole-pallet and whole-case pick task details to customer consolidation locations
 * (wave_pick_task_customer_loc_cg rows) by case volume, later closes those locations once their
 * tasks are picked, and checks whether a container (LPN) may be bound to a receipt. The allocation
 * methods only change entities in memory: they add volume to a row's VOLUME, set
 * IS_ALLOCATION_COMPLETED to "Y" when it reaches the location's MAX_SKU_VOLUME, and write the
 * location id into each detail's WAVE_PICK_TASK_DETAIL_UDF9. AutoCloseWavePickTaskLocConverge
 * reads exactly those two marks, so allocation must run first. Volumes come from the stateful
 * _skuPackService, which must be Init-ed with a pack id before CasePack is read.
 */
using AutoMapper;
using Dapper;
using FluentFTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.BaseClass;
using Quantum.Framework.BaseClass.Security;
using Quantum.Framework.Commom;
using Quantum.Framework.Core.ExtLibs.HttpSender;
using Quantum.Framework.Core.ExtLibs.LogHelper;
using Quantum.Framework.Core.ExtLibs.Util;
using Quantum.Framework.Core.ExtLibs.Util.CodeGenerate;
using Quantum.Framework.Core.Util.Common;
using Quantum.Framework.EntityFrameworkCore;
using Quantum.Framework.ExceptionEx;
using Quantum.Framework.Infrastructure.Claims;
using Quantum.Framework.Infrastructure.Util;
using Quantum.Framework.Serialization;
using Quantum.Framework.WebApp.Services;
using Quantum.Framework.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Application.Common;
using SCM.Common.Base.Client.Consts;
using SCM.Common.Base.ORM.Addlog.Service.Service;
using SCM.Common.Base.Share.Consts;
using SCM.Common.Base.Share.Util;
using SCM.Common.Base.Share.Util.Common;
using SCM.Common.Base.Share.Util.GeneralHelper;
using SCM.Common.Base.Share.Util.GeneralHelper.ExcelHelper;
using SCM.Common.Base.Share.Util.GeneralHelper.GenericTemplate;
using SCM.Common.Base.Share.Util.HttpUtils;
using SCM.Common.Base.Share.Util.TimeUtils;
using SCM.Common.Configration.IService;
using SCM.Configration.DTO;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Data;
using SCM.WMS7.Model.DbExtension;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WWork.DTO.ChemicalControl;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Web;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Closes completed full-pallet consolidation locations wave by wave, committing each wave
        /// separately so one failure does not undo the others; returns only the waves whose commit
        /// failed.
        /// </summary>
        public List<SyncResult> AutoCloseWavePickTaskLocConverge()
        {
            // Holds failures only; an empty list means every processed wave committed or was
            // skipped.
            List<SyncResult> resultList = new List<SyncResult>();
            //获取出未关闭的批次
            var wholeCaseMode = EnumExtensions.Ordinal(WavePickTaskMode.FullTray).ToString();
            // Only open rows that allocation already marked full are candidates; partly filled
            // locations stay open because more tasks may still be assigned to them.
            var locCgs = _repo.GetByQuery<wave_pick_task_customer_loc_cg>(n => n.STATUS == CommonStatus.New && n.PICK_MODE == wholeCaseMode && n.IS_ALLOCATION_COMPLETED == "Y", true, false).GroupBy(n => n.WAVE_ID).ToArray();
            if (locCgs.Length == 0)
            {
                return resultList;
            }
            // Task lookup covers both full-case and full-pallet tasks, while the location query
            // above is limited to full-pallet mode.
            var waveTaskWholeCaseModes = new string[] { EnumExtensions.Ordinal(WavePickTaskMode.FullCase).ToString(), EnumExtensions.Ordinal(WavePickTaskMode.FullTray).ToString() };
            var waveIds = locCgs.Select(n => n.Key).ToArray();
            var waveList = _repo.GetByQuery<wave>(n => waveIds.Contains(n.WAVE_ID), true, false);
            foreach (var waveItem in locCgs)
            {
                string waveId = waveItem.Key;
                var wave = waveList.FirstOrDefault(n => n.WAVE_ID == waveId);
                //批次状态为关闭，则关闭该批次下的集货位
                var groupLocCgs = waveItem.ToList();
                // A closed wave closes all its locations without checking task status.
                if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                {
                    foreach (var groupLocCgItem in groupLocCgs)
                    {
                        groupLocCgItem.STATUS = CommonStatus.Closed;
                    }
                }
                else
                {
                    //确定标签集货位的所有拣货任务都拣货完成，则关闭集货位
                    //取出集货位的所有任务,获取状态为拣货中的拣货任务
                    //确定集货位明细的所有任务都拣货完成，则关闭该集货位
                    var locCgIds = groupLocCgs.Select(n => n.LOC_CONVERGE).ToList();
                    // Maps each task of the wave to its status so the per-location check below
                    // needs no further queries.
                    var taskMaps = _repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == waveId && waveTaskWholeCaseModes.Contains(n.PICK_TASK_TYPE), false).Select(n => new { n.TASK_ID, n.TASK_STATUS }).ToList().ToDictionary(n => n.TASK_ID, n => n.TASK_STATUS);
                    // A wave with no such tasks is skipped before the commit, so nothing is saved
                    // or reported for it.
                    if (taskMaps.Count == 0)
                    {
                        continue;
                    }
                    var pickTaskIds = taskMaps.Keys.ToList();
                    // The task id list and a size of 1000 are passed to the repository together
                    // with an expression builder, and details are grouped by the location id
                    // stamped in UDF9 by UpdateLocCg; a location with no detail rows forms no
                    // group and stays open.
                    var locCgTasks = _repo.GetByQuery<wave_pick_task_detail>(ids => n => ids.Contains(n.TASK_ID) && locCgIds.Contains(n.WAVE_PICK_TASK_DETAIL_UDF9), pickTaskIds, 1000, false).GroupBy(n => n.WAVE_PICK_TASK_DETAIL_UDF9).ToArray();
                    foreach (var locCgTask in locCgTasks)
                    {
                        var LocConvergeId = locCgTask.Key;
                        var locCg = groupLocCgs.First(n => n.LOC_CONVERGE == LocConvergeId);
                        // Reuses pickTaskIds for the tasks of this one location only.
                        pickTaskIds = locCgTask.Select(n => n.TASK_ID).Distinct().ToList();
                        var canClose = true;
                        foreach (var taskId in pickTaskIds)
                        {
                            // Example: a location with tasks A (Picked) and B (still picking)
                            // stays open; it closes only when both are Picked.
                            if (taskMaps.ContainsKey(taskId) && taskMaps[taskId] != WaveTaskStatus.Picked)
                            {
                                canClose = false;
                                break;
                            }
                        }
                        if (canClose)
                        {
                            locCg.STATUS = CommonStatus.Closed;
                        }
                    }
                }
                // On a failed commit the wave id and message are recorded and Reset is called
                // before the next wave is processed.
                try
                {
                    _unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult() { DATA_ID = waveId, ERROR_MSG = ex.Message });
                    _unitofWork.Reset();
                }
            }
            return resultList;
        }

        /// <summary>
        /// Puts all details of one full-pallet task on a single location of the customer, allowing
        /// each location to exceed its MAX_SKU_VOLUME by wholeLpnOverloadRatio percent.
        /// </summary>
        private void AllcationWholeLpnUniqueCustomerLocCg(decimal wholeLpnOverloadRatio, Dictionary<string, location_converge> locConvergeMap, List<wave_pick_task_customer_loc_cg> locCgs, List<wave_pick_task_detail> details)
        {
            if (details.Count == 0)
            {
                return;
            }
            var detail = details.First();
            var customerId = detail.CUSTOMER_ID;
            _skuPackService.Init(detail.PACK_ID);
            // The required volume is one case volume of the first detail's pack times the number
            // of distinct FCL_LOGO values, e.g. 0.5 × 3 = 1.5.
            var taskSkuCounts = details.Select(n => n.FCL_LOGO).Distinct().Count();
            var detailVolume = _skuPackService.CasePack?.VOLUME ?? 0;
            if (detailVolume <= 0)
            {
                throw new BusinessException(C.R($"整托任务{detail.TASK_ID},包装{detail.PACK_ID}箱体积有误"));
            }
            var totalAllcationVolume = detailVolume * taskSkuCounts;
            // A still-empty location of the customer is taken first, whatever its completed flag.
            var allcationLocCg = locCgs.FirstOrDefault(n => n.CUSTOMER_ID == customerId && n.VOLUME == 0);
            wave_pick_task_customer_loc_cg minceilLocCg = null;
            if (allcationLocCg == null)
            {
                decimal tempMinceilLocCg = 0;
                foreach (var locCg in locCgs.Where(n => n.CUSTOMER_ID == customerId))
                {
                    if (locConvergeMap.ContainsKey(locCg.LOC_CONVERGE) && locCg.IS_ALLOCATION_COMPLETED != "Y")
                    {
                        // Free room with overload, e.g. max 10, ratio 20, used 5: 10 × 1.2 − 5 =
                        // 7; a need of 1.5 leaves 5.5, and the location with the smallest leftover
                        // wins.
                        var temp = locConvergeMap[locCg.LOC_CONVERGE].MAX_SKU_VOLUME * (1 + wholeLpnOverloadRatio / 100) - locCg.VOLUME;
                        if (temp >= totalAllcationVolume)
                        {
                            var cha = temp - totalAllcationVolume;
                            if (minceilLocCg == null || cha < tempMinceilLocCg)
                            {
                                minceilLocCg = locCg;
                                tempMinceilLocCg = cha;
                            }
                        }
                    }
                }
            }
            // With no empty or fitting location, the customer's last location is used even if
            // full.
            allcationLocCg = allcationLocCg ?? minceilLocCg ?? (locCgs.LastOrDefault(n => n.CUSTOMER_ID == customerId));
            if (!locConvergeMap.ContainsKey(allcationLocCg.LOC_CONVERGE))
            {
                throw new BusinessException(C.R($"任务{detail.TASK_ID},集货位{allcationLocCg.LOC_CONVERGE}不存在或已删除"));
            }
            // The completed flag is judged against the plain max, so an overloaded location is
            // marked full as soon as it passes 100%.
            UpdateLocCg(locConvergeMap[allcationLocCg.LOC_CONVERGE].MAX_SKU_VOLUME, details, totalAllcationVolume, allcationLocCg);
        }

        /// <summary>
        /// Multi-customer full-pallet tasks use the same per-SKU first-fit allocation as full-case
        /// tasks.
        /// </summary>
        private void AllcationWholeLpnMultiCustomerLocCg(Dictionary<string, location_converge> locConvergeMap, Dictionary<string, List<wave_pick_task_customer_loc_cg>> customerLocCgsMap, List<wave_pick_task_detail> details)
        {
            AllcationWholeCaseLocCg(locConvergeMap, customerLocCgsMap, details);
        }
        /// <summary>
        /// Assigns each FCL_LOGO group to the first location of its customer that is not complete
        /// and still has room for one case, with no overload allowance.
        /// </summary>
        private void AllcationWholeCaseLocCg(Dictionary<string, location_converge> locConvergeMap, Dictionary<string, List<wave_pick_task_customer_loc_cg>> customerLocCgsMap, List<wave_pick_task_detail> details)
        {
            if (details.Count == 0)
            {
                return;
            }
            // Grouping keeps details of the same SKU on the same location.
            var taskDetailGroups = details.GroupBy(n => n.FCL_LOGO).ToArray();
            foreach (var taskDetailGroup in taskDetailGroups)
            {
                var firstItem = taskDetailGroup.First();
                var customerId = firstItem.CUSTOMER_ID;
                // Groups whose customer has no entry in the map are left without a location.
                if (customerLocCgsMap.ContainsKey(customerId))
                {
                    var customerLocCgs = customerLocCgsMap[customerId];
                    var allcationVolume = GetCaseVolume(firstItem);
                    //将相同sku分配到同一集货位
                    wave_pick_task_customer_loc_cg allcationLocCg = null;
                    foreach (var checkCloseLocCg in customerLocCgs)
                    {
                        if (locConvergeMap.ContainsKey(checkCloseLocCg.LOC_CONVERGE) && checkCloseLocCg.IS_ALLOCATION_COMPLETED != "Y" && (locConvergeMap[checkCloseLocCg.LOC_CONVERGE].MAX_SKU_VOLUME - checkCloseLocCg.VOLUME) >= allcationVolume)
                        {
                            allcationLocCg = checkCloseLocCg;
                            break;
                        }
                    }
                    wave_pick_task_customer_loc_cg defaultLocCg = null;
                    if (allcationLocCg == null)
                    {
                        // When nothing fits, the last row in the customer's list with that
                        // customer id is used, even if it is full.
                        defaultLocCg = customerLocCgs.LastOrDefault(n => n.CUSTOMER_ID == firstItem.CUSTOMER_ID);
                    }
                    allcationLocCg = allcationLocCg ?? defaultLocCg; ;
                    if (!locConvergeMap.ContainsKey(allcationLocCg.LOC_CONVERGE))
                    {
                        throw new BusinessException(C.R($"任务{firstItem.TASK_ID},集货位{allcationLocCg.LOC_CONVERGE}不存在或已删除"));
                    }
                    // Each group adds a single case volume regardless of how many details it
                    // contains; because VOLUME is updated in place, later groups see the reduced
                    // room.
                    UpdateLocCg(locConvergeMap[allcationLocCg.LOC_CONVERGE].MAX_SKU_VOLUME, taskDetailGroup.ToList(), allcationVolume, allcationLocCg);
                }
            }
        }


        /// <summary>
        /// Adds the allocated volume, marks the location complete once it reaches maxVolumn, and
        /// links every detail to it through UDF9.
        /// </summary>
        private void UpdateLocCg(decimal maxVolumn, List<wave_pick_task_detail> details, decimal allocationVolume, wave_pick_task_customer_loc_cg allcationLocCg)
        {
            allcationLocCg.VOLUME += allocationVolume;
            // Example: max 10, volume 8.5 plus 1.5 gives 10, so the row is marked "Y" and becomes
            // eligible for auto-closing.
            if (allcationLocCg.VOLUME >= maxVolumn)
            {
                allcationLocCg.IS_ALLOCATION_COMPLETED = "Y";
            }
            foreach (var detailItem in details)
            {
                detailItem.WAVE_PICK_TASK_DETAIL_UDF9 = allcationLocCg.LOC_CONVERGE;
            }
        }

        /// <summary>
        /// Init must precede reading CasePack because the pack service keeps the loaded pack as
        /// state; a missing or non-positive case volume is rejected.
        /// </summary>
        private decimal GetCaseVolume(wave_pick_task_detail detail)
        {
            _skuPackService.Init(detail.PACK_ID);
            var caseVolume = _skuPackService.CasePack?.VOLUME ?? 0;
            if (caseVolume <= 0)
            {
                throw new BusinessException(C.R($"整托任务{detail.TASK_ID},包装{detail.PACK_ID}箱体积有误"));
            }
            return caseVolume;
        }

        /// <summary>
        /// 检查容器是否被其他入库单使用,若被使用且该容器货物未全部完成上架,按照抛异常处理
        /// </summary>
        /// <param name="receiptId">入库单id</param>
        /// <param name="lpn">容器号</param>
        public void CheckLpnUsing(string receiptId, string lpn, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string groupId)
        {
            // The child container is scoped to the given warehouse, and the repository is resolved
            // from it so queries run against that warehouse's context.
            using (var workScope = UnityTool.GetCreateChildContainer(wh))
            {
                var wmsWorkContext = workScope.WorkContext as IWmsWorkContext;

                var repository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>(wmsWorkContext);

                // Only the most recently created use of the LPN on a different receipt is checked.
                var existLpnModel = repository.GetQueryableByQuery<receipt_detail_lpn>(p => p.LPN_ID == lpn && p.RECEIPT_ID != receiptId, false)
                    .OrderByDescending(d => d.CREATED_DATE)
                    .FirstOrDefault();

                if (existLpnModel == null)
                {
                    return;
                }
                var hasLpnBindingRule = repository.Get<v_receipt_list>(p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID, false);
                // R_UDF3 equal to "Y" marks that receipt as using LPN binding rules.
                bool isLpnBindingRuleRecceipt = "Y" == hasLpnBindingRule.R_UDF3;


                bool isSameTallyGroupRuleIds = false;

                if (isLpnBindingRuleRecceipt)
                {
                    isSameTallyGroupRuleIds = IsSameTallyGroupRuleIds(receiptId, groupId, existLpnModel, wmsWorkContext);
                }

                // Errors are raised unless the earlier receipt uses binding rules and
                // IsSameTallyGroupRuleIds returns true; in that case every check below passes
                // silently.
                var enableLbpnBinding = !isLpnBindingRuleRecceipt || isLpnBindingRuleRecceipt && !isSameTallyGroupRuleIds;
                //已入库历史中存在同一个lpn
                var exitHistoryList = repository.GetByQuery<receipt_detail_history>(p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID && p.LPN_ID == existLpnModel.LPN_ID, true, false);
                // No inbound history for the LPN means its goods were never received, so it is
                // still in use.
                if (exitHistoryList == null || !exitHistoryList.Any())
                {
                    if (enableLbpnBinding)
                    {
                        throw new BusinessException(C.R($"容器{lpn}已被入库单{existLpnModel.RECEIPT_ID}使用，无法绑定"));
                    }

                }

                var guidList = exitHistoryList.Select(p => p.GUID).Distinct().ToList();

                var putAwayDetailList = repository.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID && guidList.Contains(p.FROM_GUID), true, false);
                // History without putaway records means nothing has been put away yet.
                if (putAwayDetailList == null || !putAwayDetailList.Any())
                {
                    if (enableLbpnBinding)
                    {
                        throw new BusinessException(C.R($"容器{lpn}已被入库单{existLpnModel.RECEIPT_ID}使用，无法绑定"));
                    }
                }
                //入库数据量
                var totalCount = repository.GetQueryableByQuery<receipt_detail_lpn>(p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID && p.LPN_ID == existLpnModel.LPN_ID, false).Sum(p => p.PALLETIZED_QTY);
                //已上架数量（已完成上架记录的上架量汇总）
                var complatedCount = putAwayDetailList.Where(p => p.PT_STATUS_SC == PutawayStatus.Complete).Sum(p => p.PUTAWAY_QTY);

                // Example: 10 palletized and 6 in completed putaways gives 6 < 10, so the
                // container is still occupied and binding is refused.
                if (complatedCount < totalCount)
                {
                    if (enableLbpnBinding)
                    {
                        throw new BusinessException(C.R($"容器{lpn}已被入库单{existLpnModel.RECEIPT_ID}使用，无法绑定"));
                    }
                }
            }
        }
    }
}
