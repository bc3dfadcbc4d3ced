/*
 * Works out replenishment tasks for a batch of preview lines, one owner and SKU line at a time.
 * Waves, templates, owners, SKU replenishment settings, constraints, open stockup lines, their
 * pick details and storage locations are loaded once before the loop and shared by every item. For
 * each item, the method picks source inventory from assigned inventory, the optional executor or
 * GetRepInvs. It then, unless replenishing by lot, holds back stock that open stockup lines at the
 * same location still need, and caps the task quantity by what remains. InsertReplenishment
 * creates the tasks, and each outcome, including per-item failures, is returned as SyncResult
 * entries.
 */
using AutoMapper;
using Dapper;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Json;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.DataCenter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.OperLog;
using Quantum.FrameworkCore.RestApiClient;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.B2B;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.MobileReq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Threshold;
using SCM.WMS7.DTO.Query.WA;
using SCM.WMS7.DTO.Rule.Wave;
using SCM.WMS7.DTO.Service;
using SCM.WMS7.DTO.ShippingWork;
using SCM.WMS7.DTO.ShippingWork.ShippingBox;
using SCM.WMS7.DTO.SystemManage.Backup;
using SCM.WMS7.DTO.TMS7;
using SCM.WMS7.DTO.WA;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.DTO.WebApi.Barcode;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BasicData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Load;
using SCM.WMS7.Service.Export;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.ReplenishmentTemplate;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Log.ReplenishmentTemplate;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Mobile.LowerDataObt;
using SCM.WMS7.Service.Mobile.MobileProc;
using SCM.WMS7.Service.Print.LPN;
using SCM.WMS7.Service.Query.IService;
using SCM.WMS7.Service.Receiving;
using SCM.WMS7.Service.ShippingWork;
using SCM.WMS7.Service.SystemManage.Backup;
using SCM.WMS7.Service.Threshold;
using SCM.WMS7.Service.WA;
using SCM.WMS7.Service.WA.Dock;
using SCM.WMS7.Service.WA.Receiving;
using SCM.WMS7.Service.WA.Receiving.Impl;
using SCM.WMS7.Service.WA.Receiving.ST;
using SCM.WMS7.Service.WA.ST;
using SCM.WMS7.Service.WebApi;
using SCM.WMS7.Service.WebApi.Barcode;
using SCM.WMS7.Service.WebApi.PushWms;
using SCM.WMS7.Service.WorkWave;
using SCM.WMS7.Service.WorkWave.Wave;
using SCM.WMS7.Service.WorkWave.Wave.WaveRule;
using SCM.WMS7.Service.B2B;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using SCM.WMS7.Service.ShippingWork.Alloc;
using SCM.WMS7.Service.IService.ISkuRotationService;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 补货计算
        /// </summary>
        /// <param name="replenishmentPrelist"></param>
        /// <param name="identity"></param>
        /// <param name="repTemplate"></param>
        /// <param name="LogList"></param>
        /// <param name="logentity"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <returns></returns>
        public List<SyncResult> ReplenishmentDisposeInv(List<ReplenishmentPreViewDTO> replenishmentPrelist, replenishment_template repTemplate, string identity, List<string> LogList,
            replenishment_log logentity, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, bool isExcludeInv = false, List<vinventory> apointInvs = null, bool allowPartRep = true,
            bool allowLpnPartAvailable = false, IReplenishmentTemplateExec exec = null, OrderLog orderLog = null)
        {
            // Collects one or more SyncResult entries per item; failures are recorded here instead
            // of stopping the batch.
            List<SyncResult> result = new List<SyncResult>();
            SearchParameters sp = new SearchParameters();
            CrudRepository<owner> ownerRep = unity.Resolve<CrudRepository<owner>>();
            CrudRepository<sku> skuRepository = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<wave> waveRep = unity.Resolve<CrudRepository<wave>>();
            CrudRepository<wave_template> wave_templateRep = unity.Resolve<CrudRepository<wave_template>>();
            CrudRepository<location> locRep = unity.Resolve<CrudRepository<location>>();
            CrudRepository<inv_lot_loc_lpn_case> invRep = unity.Resolve<CrudRepository<inv_lot_loc_lpn_case>>();
            CrudRepository<sku_replenishment> skurepRep = unity.Resolve<CrudRepository<sku_replenishment>>();
            CrudRepository<rotation_rule_detail> routerDetailRep = unity.Resolve<CrudRepository<rotation_rule_detail>>();
            CrudRepository<vinventory> vinventoryRep = unity.Resolve<CrudRepository<vinventory>>();
            CrudRepository<shipping_stockup_detail> osiRep = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            CrudRepository<shipping_pick_detail> shippickRep = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<constraints_detail> constraintRep = unity.Resolve<CrudRepository<constraints_detail>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invFunction = unity.Resolve<InvFunction>();
            CacheOwnerInfo cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            CacheLotData cacheLotData = unity.Resolve<CacheLotData>();
            ISkuPackService skuPackService = unity.Resolve<ISkuPackService>();
            CrudRepositoryBase crudRep = unity.Resolve<CrudRepositoryBase>();
            // The distinct wave, owner and SKU ids let the following queries load everything for
            // the whole batch in one round trip instead of once per item.
            List<string> _waveIds = replenishmentPrelist.Select(s => s.WAVE_ID).Distinct().ToList();
            List<string> _ownerids = replenishmentPrelist.Select(s => s.OWNER_ID).Distinct().ToList();
            List<string> _skuids = replenishmentPrelist.Select(s => s.SKU_ID).Distinct().ToList();
            // Owners and SKUs are filtered independently, so rows for owner/SKU pairs not in the
            // preview can also load; the exact pair for each item is picked later with
            // FirstOrDefault.
            List<sku_replenishment> skurep = skurepRep.GetByQuery(s => _ownerids.Contains(s.OWNER_ID) && _skuids.Contains(s.SKU_ID));
            List<wave> waves = waveRep.GetByQuery(w => _waveIds.Contains(w.WAVE_ID));
            var _waveTemplateIds = waves.Select(w => w.WAVE_TEMPLATE_ID).Distinct().ToList();
            List<wave_template> waveTemplates = wave_templateRep.GetByQuery(w => _waveTemplateIds.Contains(w.WAVE_TEMPLATE_ID)).ToList(); // 策略对象的缓存
            var constraintids = skurep.Select(s => s.CONSTRAINT_ID).Distinct().ToList();
            // An empty id list short-circuits to an empty result instead of issuing a query with
            // an empty Contains filter.
            var constraints = constraintids.Count == 0 ? new List<constraints_detail>() : constraintRep.GetByQuery(q => constraintids.Contains(q.CONSTRAINT_ID));
            // AsNoTracking means the STOCKUP_QTY values rewritten in memory further down are only
            // used for this calculation and are not saved by this context.
            var stockupiq = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking();
            // Keeps only stockup lines with status 10 or 20 that still have quantity outstanding
            // (STOCKUP_QTY greater than PICKED_QTY); these are the demands whose stock must not be
            // moved away.
            var stockups = stockupiq.Where(q => _ownerids.Contains(q.OWNER_ID) &&
                    _skuids.Contains(q.SKU_ID) &&
                    new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) &&
                    (q.STOCKUP_QTY - q.PICKED_QTY) > 0).ToList(); // 缺货的明细 20230312 做一下废弃的过滤
            var shOrerids = stockups.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // Pick details are loaded only for orders that appear in the open stockup lines, and
            // skipped entirely when there are none.
            var shipdetails = shOrerids.Count == 0 ? new List<shipping_pick_detail>() : shippickRep.GetByQuery(q => shOrerids.Contains(q.SHIPPING_ORDER_ID));
            List<owner> owners = ownerRep.GetByQuery(s => _ownerids.Contains(s.OWNER_ID));
            var ids = stockups.Select(s => s.LOC).Distinct().ToList();
            // Only stockup locations whose usage is StorageLoc are kept, so stock is reserved for
            // stockup demand only at storage locations.
            List<location> locs = locRep.GetByIDs(s => s.LOC, ids, false).Where(q => q.LOC_USAGE_SC == "StorageLoc").ToList();
            // The adapter receives the preloaded waves, templates, owners and SKU settings so
            // rotation-rule matching inside GetRepInvs does not query them again per item.
            var rotationRuleAdapter = new ReplenishmentRotationRuleAdapter(unity);
            rotationRuleAdapter.WaveList = waves;
            rotationRuleAdapter.WaveTemplateList = waveTemplates;
            rotationRuleAdapter.OwnerList = owners;
            rotationRuleAdapter.SkuReplenishmentList = skurep;
            rotationRuleAdapter.DefaultMatchSequence = GetRotationRuleSequence(unity);
            var invConditionManager = unity.Resolve<InvConditionManager>();
            // 过滤状态不允许补货的
            replenishmentPrelist = ProcessReplenishmentPre(repTemplate, replenishmentPrelist, unity.Resolve<CacheOwnerInfo>(), unity.Resolve<ISkuPackService>());
            // The template filter is built once and passed to every GetRepInvs call in the loop.
            var templateWhere = invFunction.GetTemplateWhere(unity, repTemplate);
            // Runs on the already filtered list, before any item is processed.
            SetLocGroupReplenishmentInvs(replenishmentPrelist);
            foreach (var item in replenishmentPrelist)
            {
                List<ReplenishmentRenturnInv> repInvs = null;
                // Fills the SKU owner from the owner id when the preview line lacks it, because
                // the SKU cache lookup below is keyed by SKU owner.
                if (string.IsNullOrEmpty(item.SKU_OWNER_ID)) item.SKU_OWNER_ID = item.OWNER_ID.ConvertSkuOwner(unity);

                // REP_TASK_QTY is the requested quantity; a null value becomes 0 in taskQty.
                decimal? repQty = item.REP_TASK_QTY;
                string sourcWhere = string.Empty, destWhere = string.Empty;

                // 补货条件
                var replenishInvLst = new Dictionary<int, List<string>>();
                // May be null when the owner/SKU pair has no replenishment setting; it is passed
                // on as is.
                var skuRep = skurep.FirstOrDefault(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID);
                // Each item runs in its own try block, so an exception adds a failure result for
                // that item and the loop moves on.
                try
                {
                    var sku = cacheOwnerInfo.GetSku(item.SKU_OWNER_ID, item.SKU_ID);
                    var taskQty = repQty.GetValueOrDefault();
                    // Inventory assigned on the item takes precedence over the apointInvs
                    // argument.
                    if (item.ASSIGN_INVS != null) apointInvs = item.ASSIGN_INVS;
                    if (apointInvs != null)
                    {
                        // invMap is a class member, not a local. It maps each wrapper back to its
                        // source vinventory so the consumed quantities can be written back after
                        // the tasks are created.
                        invMap = new Dictionary<ReplenishmentRenturnInv, vinventory>();
                        // Assigned inventory with no available quantity is dropped. This path
                        // skips stockup reservation and SetRepValidInv and goes straight to the
                        // LPN filter.
                        repInvs = apointInvs.Where(n => n.AVAILABLE_QTY > decimal.Zero)
                            .Select(n => { var r = new ReplenishmentRenturnInv(n); invMap[r] = n; return r; }).ToList();
                    }
                    else
                    {
                        // The executor is asked first. GetRepInvs runs only when there is no
                        // executor or it returns null; an empty list from the executor falls
                        // through to the failure below.
                        if (exec != null) repInvs = exec.GetRepInvs(item);
                        if (repInvs == null)
                        {
                            repInvs = GetRepInvs(LogList, unity, invFunction, constraints, rotationRuleAdapter, invConditionManager, item, repTemplate, skuRep, templateWhere, null);
                        }
                        // When no source inventory is found, a failure result is added and the
                        // item is skipped.
                        if (repInvs == null || repInvs.Count == 0)
                        {
                            CommonMethod.InsertLog(LogList, $"<b style='color:red'>★ {C.R("InvInfoService_000600")}</b>", false, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME);
                            result.Add(new SyncResult()
                            {
                                WH_ID = repTemplate.WH_ID,
                                DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("InvInfoService_000601"), item.OWNER_ID, item.SKU_ID)
                            });
                            continue;
                        }

                        // A blank IS_REPLENISHMTN_BYLOT counts as "N". Only in that case is stock
                        // held back for open stockup lines.
                        if ((string.IsNullOrWhiteSpace(repTemplate.IS_REPLENISHMTN_BYLOT) ? "N" : repTemplate.IS_REPLENISHMTN_BYLOT) == "N")//按照批次拆分补货任务 还是如果补货任务为Y则整体不起作用
                        {
                            // 获取至货位
                            var _LocId = new List<string>();
                            // _LocId holds storage locations that have open stockup demand and
                            // also hold candidate source inventory; when it is empty, no stockup
                            // lines match and nothing is reserved.
                            if (locs != null && locs.Count > 0 && repInvs != null)
                            {
                                var _tl = locs.Select(s => s.LOC).Distinct().ToList();
                                _LocId = _tl.Intersect(repInvs.Select(s => s.LOC).Distinct().ToList()).ToList();
                            }
                            var osiitems = stockups.Where(q => q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && _LocId.Contains(q.LOC)).ToList();
                            if (item.FROM_LOT != null)
                            {
                                // With a source lot given, only stockup lines whose lot attributes
                                // match it compete for the stock.
                                osiitems = osiitems.AsQueryable().Where(CommonMethod.BuildConditionItems<LotAttributeDTO>(item.FROM_LOT), "").ToList();
                            }
                            if (osiitems.Count > 0)
                            {
                                List<string> osiids = osiitems.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                                List<decimal?> osilineids = osiitems.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                                // Narrows the preloaded pick details to the orders and lines of
                                // the matching stockup lines.
                                List<shipping_pick_detail> shipselectlist = shipdetails.Where(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID)).ToList();
                                if (shipselectlist.Count > 0)
                                {
                                    // Tracks deductions per "order|line" key so GetDecReduceOnce
                                    // can take into account what was already subtracted for a key.
                                    var deducted = new Dictionary<string, decimal>();
                                    foreach (var osiitem in osiitems)
                                    {
                                        var detail = shipselectlist.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                                        // STOCKUP_QTY is reduced by the allocated quantity of the
                                        // matching pick details, because that part is already
                                        // covered by allocations.
                                        if (detail != null && detail.ToList().Count > 0)
                                        {
                                            // 数量计算
                                            osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, detail.Sum(s => s.ALLOCATED_QTY)); // 减去已拣数量,(表头已拣数量还没回写)
                                        }
                                    }
                                }
                                // 库存优先数量分配
                                //  首先分配库存优先数量
                                foreach (var p in osiitems)
                                {
                                    // A stockup line with nothing left to cover reserves nothing.
                                    decimal _qty = p.STOCKUP_QTY ?? 0;
                                    if (_qty <= 0)
                                    {
                                        continue;
                                    }
                                    foreach (var s in repInvs)
                                    {
                                        if (s.AVAILABLE_QTY == 0)
                                        {
                                            continue;
                                        }
                                        // Stock is reserved only from inventory at the stockup
                                        // line's own location for the same owner and SKU.
                                        if (s.OWNER_ID == p.OWNER_ID && s.SKU_ID == p.SKU_ID && s.LOC == p.LOC)  // 目前补到一个货位
                                        {
                                            decimal _allocQty = 0;
                                            if (s.AVAILABLE_QTY >= _qty)
                                            {
                                                _allocQty = _qty; // 可补货大于需求则分全部需求
                                            }
                                            else
                                            {
                                                _allocQty = s.AVAILABLE_QTY ?? 0;  // 可补货小于需求则分可补货
                                            }
                                            // Example: the stockup needs 10 and two sources at
                                            // that location have 8 and 5. The first gives 8
                                            // (leaving 0, need 2), the second gives 2 (leaving 3),
                                            // and the loop breaks.
                                            _qty -= _allocQty;
                                            // The wrapper's AVAILABLE_QTY is reduced in place, so
                                            // later stockup lines and the task creation see only
                                            // what is left.
                                            s.AVAILABLE_QTY = s.AVAILABLE_QTY - _allocQty; // for循环就地扣减
                                        }
                                        if (_qty == 0) break;
                                    }
                                }
                                // 过滤可用为0的
                                repInvs = repInvs.Where(q => q.AVAILABLE_QTY > decimal.Zero).ToList();
                            }
                            // Everything found was needed by open stockup lines, so the item fails
                            // with its own message.
                            if (repInvs == null || repInvs.Count == 0)
                            {
                                CommonMethod.InsertLog(LogList, $"<b style='color:red'>★{C.R("InvInfoService_000602")}</b>", false, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME);
                                result.Add(new SyncResult()
                                {
                                    WH_ID = repTemplate.WH_ID,
                                    DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("InvInfoService_000603"), item.OWNER_ID, item.SKU_ID)
                                });
                                continue;
                            }
                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000604"), false, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME, repInvs.Count.ToString());
                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000605"), false, repTemplate.REPLENISHMENT_TYPE);

                            // Carries the requested source lot onto each remaining source so task
                            // creation can use it.
                            if (item.FROM_LOT != null)
                            {
                                foreach (ReplenishmentRenturnInv rep in repInvs)
                                {
                                    rep.Extend(item.FROM_LOT, string.Empty);
                                }
                            }
                        }
                        else
                        {
                            // In by-lot mode, only the count is logged; no stockup reservation is
                            // made.
                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000606"), false, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME, repInvs.Count.ToString());
                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000605"), false, repTemplate.REPLENISHMENT_TYPE);
                        }

                        // SetRepValidInv receives the SKU, its pack service and settings, the task
                        // quantity and both flags, and returns the sources it keeps for this item.
                        repInvs = SetRepValidInv(unity, sku, skuRep, repTemplate, repInvs, skuPackService, cacheLotData, taskQty, isExcludeInv, allowLpnPartAvailable);
                    }
                    // Both the assigned-inventory path and the search path pass through this LPN
                    // filter.
                    repInvs = LpnReplenishmentFilter(unity, repTemplate, repInvs);
                    CommonMethod.InsertLog(LogList, orderLog?.GetSkuOrderLog(item));
                    if (repInvs == null || repInvs.Count < 1)
                    {
                        // With IsAppendRes off, an item with no usable stock adds no result and is
                        // only logged.
                        if (IsAppendRes)
                        {
                            result.Add(
                            new SyncResult()
                            {
                                WH_ID = repTemplate.WH_ID,
                                DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = string.Format("货主:{0}, 货品:{1},至货位:{2},来源库存:{3},补货数量:{4}库存不足",
                                                item.OWNER_ID, item.SKU_ID, item.LOC, apointInvs != null && apointInvs.Count > 0 ? apointInvs[0].LOC : null, taskQty)
                            });
                        }
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000607"), true);
                    }
                    else
                    {
                        // 可补货缓存只缓存sku依赖，所以每次都会因为不减去已补未确认数扣减
                        var invAvaQty = repInvs.Sum(s => s.AVAILABLE_QTY);
                        CommonMethod.InsertLog(LogList, $"{C.R(nameof(vinventory.AVAILABLE_QTY))}:{invAvaQty}");
                        decimal? repedQty = 0;
                        // Only modes other than ORDER and STD subtract REP_QTY, the quantity
                        // already replenished but not yet confirmed; ORDER and STD keep it at 0.
                        if (!new List<string>() { "ORDER", "STD" }.Contains(repTemplate.REPLENISHMENT_MODE))
                        {
                            repedQty = item.REP_QTY;
                        }
                        CommonMethod.InsertLog(LogList, $"{C.R("已补货未确认数量")}:{repedQty}");
                        // Example: 30 available with 10 replenished but unconfirmed leaves 20 that
                        // can still be replenished.
                        var avaRepQty = CommonMethod.GetDecReduce(invAvaQty, repedQty);
                        // Nothing is left to replenish, so the item is skipped without adding a
                        // result.
                        if (avaRepQty <= decimal.Zero)
                            continue;// 如果可补货为0则补货数量不够分配，进行下一个匹配规则
                        // Continuing the example, a task quantity of 25 exceeds 20. With partial
                        // replenishment allowed it is lowered to 20; otherwise the item fails.
                        if (taskQty > avaRepQty)
                        {
                            if (allowPartRep)
                            {
                                CommonMethod.InsertLog(LogList, $"{C.R("OWNER_ID")}:{item.OWNER_ID}," +
                                    $"{C.R("SKU_ID")}:{item.SKU_ID}," +
                                    $"{C.R("待补货数量")}:{taskQty}," +
                                    $"{C.R("已补货未确认数量")}:{repedQty}," +
                                    $"{C.R("AVAILABLE_QTY")}:{invAvaQty}," +
                                    $"{C.R("待补货数量大于可补货剩余数量")},{C.R("将补货数量重置为可补货剩余数量")}:{avaRepQty}");
                                taskQty = avaRepQty;
                            }
                            else
                            {
                                result.Add(
                                new SyncResult()
                                {
                                    WH_ID = repTemplate.WH_ID,
                                    DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("InvInfoService_000609"), item.OWNER_ID, item.SKU_ID)
                                });
                                continue;// 如果可补货小于要补货量则补货数量不够分配，进行下一个匹配规则
                            }
                        }
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000610"), true, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME, taskQty.ToString());
                        // Creates the replenishment tasks for the final quantity from the
                        // remaining sources and returns their results.
                        List<SyncResult> syncResult = InsertReplenishment(item, repTemplate, repInvs, taskQty, skuRep, identity, LogList, logentity, unity, _unitofWork, isExcludeInv);
                        if (IsAppendRes)
                        {
                            result.AddRange(syncResult);
                        }
                        else
                        {
                            // With IsAppendRes off, the results replace everything collected so
                            // far, including earlier failures, so only the latest item's results
                            // survive.
                            result = syncResult;
                        }
                        // Copies the quantities left on the wrappers back to the assigned
                        // vinventory objects, so the caller's list shows what this item consumed.
                        if (invMap != null)
                        {
                            foreach (var inv in repInvs)
                            {
                                if (invMap.ContainsKey(inv))
                                {
                                    invMap[inv].AVAILABLE_QTY = inv.AVAILABLE_QTY;
                                }
                            }
                        }
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000612"), true);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged with owner and SKU, and its message is added to both
                    // the result and the run log.
                    LogEx.LogError("货主" + item.OWNER_ID + ",货品" + item.SKU_ID, ex);
                    result.Add(
                        new SyncResult()
                        {
                            WH_ID = repTemplate.WH_ID,
                            DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("InvInfoService_000611"), item.OWNER_ID, item.SKU_ID) + ex.Message
                        }
                        );
                    CommonMethod.InsertLog(LogList, C.R("InvInfoService_000613"), true, ex.Message);
                }
            }
            // Holds every collected entry, or, with IsAppendRes off, only the last
            // InsertReplenishment results plus any failures added after them.
            return result;
        }
    }
}
