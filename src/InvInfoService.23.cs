/*
 * Builds replenishment tasks from preview plans for one replenishment template. It first loads, in
 * bulk, the SKU replenishment settings, waves and wave templates, constraint details, open
 * stock-up lines with their pick lines, owners, and the storage locations of those stock-up lines.
 * It then groups the plans by owner, SKU and target location and works through each group in
 * SEQ_NO order, with one shared remaining need per group. For each plan it chooses source stock,
 * filters it, caps the need to what is available, and hands the result to InsertReplenishment. A
 * failing plan adds an IS_OK "N" SyncResult and the loop moves on, so one bad plan does not stop
 * the others. ConvertInvToReplInv and the invMap field link the working copies back to the
 * caller's inventory rows so that the quantities left can be written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;

using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBCommon;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Wave;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Wave.Interface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IArchitecture;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Shared;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

using SCM.WMS7.Service.Authority;
using SCM.WMS7.CacheProvider;
using SCM.WMS7.Service.Wap;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.ReplenishmentTemplate;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        #region  标准补货


        /// <summary>
        /// 标准补货计划生成
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> ExecSTDReplenishmentLimitRepMax(List<ReplenishmentPreViewDTO> replenishmentPrelist,
            replenishment_template repTemplate, string identity, List<string> LogList, replenishment_log logentity, IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork, bool isExcludeInv = false, List<vinventory> apointInvs = null,
            bool allowPartRep = true, bool allowLpnPartAvailable = false, IReplenishmentTemplateExec exec = null)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            // The argument is kept here because apointInvs is overwritten for each plan by that
            // plan's ASSIGN_INVS, and must return to this value for plans that have none.
            List<vinventory> origApointInvs = apointInvs;
            // Holds the stock-up rows whose pick allocation has already been deducted. HashSet.Add
            // returns false for a row already present, so a row shared by several plans is reduced
            // only once in the whole run.
            var reducedStockups = new HashSet<shipping_stockup_detail>();
            InvCommonMethod _ref_method = unity.Resolve<InvCommonMethod>();
            //循环所有符合条件的货主，货品设置
            InvFunction _func = unity.Resolve<InvFunction>();
            var cacheOwner = unity.Resolve<CacheOwnerInfo>();
            var cacheLot = unity.Resolve<CacheLotData>();
            var cacheSkuPackService = unity.Resolve<ISkuPackService>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();

            // Distinct wave, owner and SKU ids let each table below be read with one query, not
            // one query per plan.
            var _waveIds = replenishmentPrelist.Select(s => s.WAVE_ID).Distinct().ToList();
            var _ownerids = replenishmentPrelist.Select(s => s.OWNER_ID).Distinct().ToList();
            var _skuids = replenishmentPrelist.Select(s => s.SKU_ID).Distinct().ToList();
            // This returns settings for any owner and SKU pair in the two id lists. The exact
            // match on SKU_OWNER_ID, strategy and IS_ACTIVE "Y" is made later, per plan.
            var skuReplenishmentList =
                crudRepository.GetByQuery<sku_replenishment>(s =>
                    _ownerids.Contains(s.OWNER_ID) && _skuids.Contains(s.SKU_ID));
            var waveList = crudRepository.GetByQuery<wave>(w => _waveIds.Contains(w.WAVE_ID));
            var _waveTemplateIds = waveList.Select(w => w.WAVE_TEMPLATE_ID).Distinct().ToList();
            var waveTemplateList = crudRepository.GetByQuery<wave_template>(w => _waveTemplateIds.Contains(w.WAVE_TEMPLATE_ID)).ToList();
            var constraintids = skuReplenishmentList.Select(s => s.CONSTRAINT_ID).Distinct().ToList();
            // An empty id list gives an empty list without going to the database.
            var constraintids1 = constraintids.Count == 0 ? new List<constraints_detail>() : crudRepository.GetByQuery<constraints_detail>(q => constraintids.Contains(q.CONSTRAINT_ID));
            // Open stock-up lines are those with status 10 or 20 and an unpicked quantity above
            // zero. Rows with a null quantity drop out, because the comparison with null is false.
            // AsNoTracking means the later edits to STOCKUP_QTY stay in memory and are not tracked
            // by the context.
            var t_shipping_stockup_detail = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(q =>
                   _ownerids.Contains(q.OWNER_ID) && _skuids.Contains(q.SKU_ID) &&
                   new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && (q.STOCKUP_QTY - q.PICKED_QTY) > (decimal?)0).ToList();

            var shOrerids = t_shipping_stockup_detail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // These are the pick lines of every order that has an open stock-up line. Each plan
            // filters this in-memory list instead of querying again.
            var shOrerids1 = shOrerids.Count == 0 ? new List<shipping_pick_detail>() : crudRepository.GetByQuery<shipping_pick_detail>(q => shOrerids.Contains(q.SHIPPING_ORDER_ID));
            var ownerList = crudRepository.GetByQuery<owner>(s => _ownerids.Contains(s.OWNER_ID));
            var _locs = t_shipping_stockup_detail.Select(s => s.LOC).Distinct().ToList();
            // Only stock-up locations whose usage is "StorageLoc" are kept. Stock-up lines at
            // other locations never reserve source stock below.
            var locList = crudRepository.GetByIDs<location>(s => s.LOC, _locs).Where(q => q.LOC_USAGE_SC == "StorageLoc").ToList();
            // The rotation adapter receives the preloaded lists and the default match sequence. It
            // is passed to GetRepInvs for each plan.
            var rotationRuleAdapter = new ReplenishmentRotationRuleAdapter(unity);
            rotationRuleAdapter.WaveList = waveList;
            rotationRuleAdapter.WaveTemplateList = waveTemplateList;
            rotationRuleAdapter.OwnerList = ownerList;
            rotationRuleAdapter.SkuReplenishmentList = skuReplenishmentList;
            rotationRuleAdapter.DefaultMatchSequence = GetRotationRuleSequence(unity);
            //库存条件管理
            var invCondition = unity.Resolve<InvConditionManager>();
            // The processed list replaces the input, so the grouping below uses the plans as
            // ProcessReplenishmentPre returns them.
            replenishmentPrelist = ProcessReplenishmentPre(repTemplate, replenishmentPrelist, unity.Resolve<CacheOwnerInfo>(),
                unity.Resolve<ISkuPackService>());

            //货位组补货，直接传进去库存,表示是货位组替补货位库存
            SetLocGroupReplenishmentInvs(replenishmentPrelist);
            // Plans for the same owner, SKU and target location are merged into one group and
            // sorted by SEQ_NO. They then share one remaining need in the loop below.
            var replenishmentList = replenishmentPrelist.GroupBy(p => CommonMethod.GenerateUniqueKey(p.OWNER_ID, p.SKU_ID, p.LOC)).ToDictionary(k => k.Key, v => v.OrderBy(o => o.SEQ_NO).ToList());
            // The template condition is built once and reused for every plan that falls back to
            // GetRepInvs.
            var template_where = _func.GetTemplateWhere(unity, repTemplate);
            //处理单个货位的补货计划
            foreach (KeyValuePair<string, List<ReplenishmentPreViewDTO>> kv in replenishmentList)
            {
                // The group's need comes from the first plan only. Each plan creates tasks against
                // what remains. Example: need 100; the first plan creates tasks for 60, leaving
                // 40; the next plan uses 40 as its need.
                decimal? needRepQty = kv.Value.First().REP_TASK_QTY;
                //处理需要合并的补货计划
                foreach (ReplenishmentPreViewDTO item in kv.Value)
                {
                    List<ReplenishmentRenturnInv> zInvs = null;

                    // SKU_OWNER_ID must be filled before the setting lookup and the SKU cache
                    // lookup below, because both match on it.
                    if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                        item.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(item.OWNER_ID, unity);
                    }

                    // This is null when no active setting matches the template's strategy. It is
                    // passed on as null to the later steps.
                    sku_replenishment sku_repl = skuReplenishmentList.FirstOrDefault(s =>
                            s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID && s.SKU_OWNER_ID == item.SKU_OWNER_ID && s.REPLENISHMENT_STRATEGIES_SC == repTemplate.REPLENISHMENT_STRATEGIES_SC && s.IS_ACTIVE == "Y");
                    try
                    {
                        sku sku = cacheOwner.GetSku(item.SKU_OWNER_ID, item.SKU_ID);
                        // A null remaining need is treated as zero.
                        decimal need = needRepQty.GetValueOrDefault();

                        //拆包重新获取库存
                        if (item.ASSIGN_INVS != null)
                        {
                            // Assigned stock on the plan replaces the apointInvs parameter for
                            // this plan only. Plans without ASSIGN_INVS go back to the value
                            // passed in.
                            apointInvs = item.ASSIGN_INVS;
                        }
                        else
                        {
                            apointInvs = origApointInvs;
                        }

                        // With given stock, only rows with AVAILABLE_QTY above zero become
                        // candidates. The stock-up deduction and SetRepValidInv in the else branch
                        // are skipped on this path.
                        if (apointInvs != null)
                        {
                            // A fresh map for each plan makes the write-back at the end touch only
                            // this plan's source rows.
                            invMap = new Dictionary<ReplenishmentRenturnInv, vinventory>();
                            zInvs = apointInvs.Where(n => n.AVAILABLE_QTY > 0).Select(ConvertInvToReplInv).ToList();
                        }
                        else
                        {
                            // 调用钩子方法，补充替补供货库存
                            if (exec != null)
                            {
                                // The hook may return null to mean it has no stock logic of its
                                // own. The default lookup then runs.
                                zInvs = exec.GetRepInvs(item);
                            }
                            // 如果钩子方法没有实现，调用默认方法
                            if (zInvs == null)
                            {
                                zInvs = GetRepInvs(LogList, unity, _func, constraintids1, rotationRuleAdapter, invCondition, item, repTemplate, sku_repl, template_where);
                            }
                            //判空
                            if (zInvs == null || zInvs.Count == 0)
                            {
                                // No candidate stock: the plan is logged and reported as failed,
                                // and the next plan is tried.
                                CommonMethod.InsertLog(LogList, "<b style='color:red'>★ " + C.R("InvInfoService_000600") + "</b>", false, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME);

                                //为了不影响其他补货计划，替换异常抛出方式
                                resultList.Add(new SyncResult()
                                {
                                    WH_ID = repTemplate.WH_ID,
                                    DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("InvInfoService_000601"), item.OWNER_ID, item.SKU_ID)
                                });
                                continue;
                            }

                            #region 计划单位拣货排除临拣仓的库存

                            // A blank template flag counts as "N", which means not replenishing by
                            // lot. In that case stock reserved by open stock-up lines is taken off
                            // the candidates.
                            var isReplenishmtnByLot = string.IsNullOrWhiteSpace(repTemplate.IS_REPLENISHMTN_BYLOT)
                                ? "N"
                                : repTemplate.IS_REPLENISHMTN_BYLOT;
                            if (isReplenishmtnByLot == "N")
                            {
                                // Only candidate locations that are also storage locations with
                                // open stock-up lines can hold reserved stock. If either list is
                                // empty, nothing is deducted.
                                var locids = zInvs.Select(s => s.LOC).Distinct().ToList();
                                var _LocId = new List<string>();
                                if (locList != null && locList.Count > 0 && locids != null)
                                {
                                    var locids1 = locList.Select(s => s.LOC).Distinct().ToList();
                                    _LocId = locids1.Intersect(locids).ToList();
                                }

                                var osItems = t_shipping_stockup_detail.Where(s
                                    => _LocId.Contains(s.LOC)).ToList();

                                if (item.FROM_LOT != null)
                                {
                                    // Stock-up lines are narrowed to the plan's source lot
                                    // attributes, so only reservations for that lot reduce the
                                    // candidates.
                                    osItems = osItems.AsQueryable().Where(CommonMethod.BuildConditionItems(item.FROM_LOT)).ToList();
                                }

                                if (osItems.Count > 0)
                                {
                                    var osiids = osItems.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                                    var osilineids = osItems.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                                    // This filters by order ids and line ids separately. The exact
                                    // order and line pair is matched for each stock-up line in the
                                    // loop below.
                                    var pickIds = shOrerids1.Where(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID)).ToList();
                                    if (pickIds.Count > 0)
                                    {
                                        var deducted = new Dictionary<string, decimal>();
                                        foreach (var osiitem in osItems)
                                        {
                                            var tmpPickList = pickIds.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                                            if (tmpPickList != null && tmpPickList.ToList().Count > 0 && reducedStockups.Add(osiitem))
                                            {
                                                // Quantity already allocated on pick lines is taken
                                                // off the stock-up quantity, so it is not reserved
                                                // twice. Example: stock-up 10 with 4 allocated
                                                // leaves 6 to reserve. The change is made once on
                                                // the cached list and lasts for later plans.
                                                osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, tmpPickList.Sum(s => s.ALLOCATED_QTY));
                                            }
                                        }
                                    }

                                    // Each stock-up line reserves its quantity from candidates at
                                    // the same owner, SKU and location, in list order. Example: a
                                    // stock-up of 6 against rows of 4 and 5 takes all 4 and then
                                    // 2, leaving 0 and 3.
                                    foreach (var s in osItems)
                                    {
                                        // Each stock-up line starts again from its own quantity in
                                        // every plan. The candidates, however, are new for each
                                        // plan.
                                        var qty = s.STOCKUP_QTY.GetValueOrDefault();
                                        if (qty > 0)
                                        {
                                            foreach (var r in zInvs)
                                            {
                                                // Candidates that are already exhausted are skipped,
                                                // so quantities never go below zero.
                                                if (r.AVAILABLE_QTY == 0)
                                                    continue;
                                                if (r.OWNER_ID == s.OWNER_ID && r.SKU_ID == s.SKU_ID && r.LOC == s.LOC)
                                                {
                                                    decimal sumQty = 0;
                                                    if (r.AVAILABLE_QTY >= qty)
                                                    {
                                                        sumQty = qty;
                                                    }
                                                    else
                                                    {
                                                        sumQty = r.AVAILABLE_QTY.GetValueOrDefault();
                                                    }

                                                    qty = qty - sumQty;
                                                    r.AVAILABLE_QTY -= sumQty;
                                                }

                                                // Once this stock-up line is covered, the remaining
                                                // candidates are left untouched.
                                                if (qty == 0)
                                                    break;
                                            }
                                        }
                                    }

                                    // Candidates fully taken by reservations are dropped.
                                    zInvs = zInvs.Where(q => q.AVAILABLE_QTY > 0).ToList();
                                }

                                //为了不影响其他补货计划，替换异常抛出方式
                                if (zInvs == null || zInvs.Count == 0)
                                {
                                    // All candidate stock was reserved by stock-up lines, so the
                                    // plan fails in the same way as when no stock is found.
                                    CommonMethod.InsertLog(LogList, "<b style='color:red'>★" + C.R("InvInfoService_000602") + "</b>", false, item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME);

                                    //为了不影响其他补货计划，替换异常抛出方式
                                    resultList.Add(new SyncResult()
                                    {
                                        WH_ID = repTemplate.WH_ID,
                                        DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = string.Format(C.R("InvInfoService_000603"), item.OWNER_ID, item.SKU_ID)
                                    });
                                    continue;
                                }
                                // The number of usable candidates and the replenishment type are
                                // logged for the plan.
                                CommonMethod.InsertLog(LogList,
                                    C.R("InvInfoService_000604"), false, item.OWNER_ID,
                                    item.SKU_ID + "-" + item.SKU_NAME, zInvs.Count.ToString());

                                CommonMethod.InsertLog(LogList,
                                    C.R("InvInfoService_000605"), false, repTemplate.REPLENISHMENT_TYPE);

                                if (item.FROM_LOT != null)
                                {
                                    // The plan's FROM_LOT is applied to each candidate through
                                    // AutoMapper.Extend.
                                    foreach (var inv in zInvs)
                                    {
                                        SCM.WMS7.DTO.AutoMapper.Extend<ReplenishmentRenturnInv, LotAttributeDTO>(inv, item.FROM_LOT, string.Empty, false, null);
                                    }
                                }
                            }
                            else
                            {
                                // When replenishing by lot, no stock-up deduction is made; only
                                // the candidate count and the type are logged.
                                CommonMethod.InsertLog(LogList,
                                    C.R("InvInfoService_000606"), false,
                                    item.OWNER_ID, item.SKU_ID + "-" + item.SKU_NAME,
                                    zInvs.Count.ToString());
                                CommonMethod.InsertLog(LogList,
                                    C.R("InvInfoService_000605"), false, repTemplate.REPLENISHMENT_TYPE);
                            }

                            #endregion

                            // SetRepValidInv applies the SKU, packing, lot, exclusion and LPN
                            // options to the candidates, with the current need. This happens only
                            // for stock that was not given by the caller.
                            zInvs = SetRepValidInv(unity, sku, sku_repl, repTemplate, zInvs, cacheSkuPackService, cacheLot, need, isExcludeInv, allowLpnPartAvailable);
                        }

                        // The LPN filter runs on both paths, for given stock and for looked-up
                        // stock.
                        zInvs = LpnReplenishmentFilter(unity, repTemplate, zInvs);

                        if (zInvs == null || zInvs.Count < 1)
                        {
                            //拆包补货会存在供货库存不足情况，但是由于补货生成不允许部分补货，故下施拆包计划已经生成，造成不一致情况
                            if (IsAppendRes)
                            {
                                resultList.Add(new SyncResult()
                                {
                                    WH_ID = repTemplate.WH_ID,
                                    DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format("货主:{0}, 货品:{1},至货位:{2},来源库存:{3},补货数量:{4}库存不足", item.OWNER_ID, item.SKU_ID,
                                    item.LOC, apointInvs != null && apointInvs.Count > 0 ? apointInvs[0].LOC : null, need),
                                });
                            }

                            //为了不影响其他补货计划，替换异常抛出方式
                            CommonMethod.InsertLog(LogList,
                                C.R("InvInfoService_000607"), true);
                        }
                        else
                        {
                            //需求量大于库存总和
                            if (need > zInvs.Sum(s => s.AVAILABLE_QTY))
                            {
                                if (allowPartRep)
                                {
                                    //部分补货
                                    var newRepQty = CommonMethod.GetDecValue(zInvs.Sum(s => s.AVAILABLE_QTY));
                                    CommonMethod.InsertLog(LogList,
                                        string.Format(C.R("InvInfoService_000608"),
                                            new object[] { item.OWNER_ID, item.SKU_ID, need, newRepQty, newRepQty }), false);
                                    need = newRepQty;
                                }
                                else
                                {
                                    resultList.Add(new SyncResult()
                                    {
                                        WH_ID = repTemplate.WH_ID,
                                        DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = string.Format(C.R("InvInfoService_000609"), item.OWNER_ID, item.SKU_ID)
                                    });
                                    continue;
                                }
                            }

                            //为了不影响其他补货计划，替换异常抛出方式
                            CommonMethod.InsertLog(LogList,
                                C.R("InvInfoService_000610"), true, item.OWNER_ID,
                                item.SKU_ID + "-" + item.SKU_NAME, need.ToString());
                            // Tasks are created from the candidates for the capped need.
                            var oResultList = InsertReplenishment(item, repTemplate, zInvs, need, sku_repl, identity,
                                LogList, logentity, unity, _unitofWork, isExcludeInv);
                            if (oResultList != null && oResultList.Any())
                            {
                                // The task quantities of the successful results are summed and
                                // taken off the group's remaining need. The next plan in the group
                                // then covers only the shortfall.
                                var repQty = oResultList.Where(p => p.IS_OK == "Y").SelectMany(p => p.DATA as List<replenishment>).Sum(s => s.REP_TASK_QTY);
                                needRepQty = CommonMethod.GetDecReduce(needRepQty, repQty);
                            }
                            // When results are not appended, the list is replaced by this plan's
                            // results. The method then returns only the results of the last plan
                            // that reached this point.
                            if (IsAppendRes)
                            {
                                resultList.AddRange(oResultList);
                            }
                            else
                            {
                                resultList = oResultList;
                            }

                            // The available quantities left on the working copies are copied onto
                            // the matching original inventory rows. Later plans that use the same
                            // given rows then see the reduced stock. Candidates from GetRepInvs
                            // have no entry in invMap and are skipped.
                            if (invMap != null)
                                foreach (var inv in zInvs)
                                {
                                    if (invMap.ContainsKey(inv))
                                    {
                                        invMap[inv].AVAILABLE_QTY = inv.AVAILABLE_QTY;
                                    }
                                }

                            CommonMethod.InsertLog(LogList,
                                C.R("InvInfoService_000612"), true);

                            // When the group's need is met, the remaining plans in the group are
                            // not processed.
                            if (needRepQty <= 0)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in one plan becomes a failed result carrying the exception
                        // message, and the loop goes on with the next plan.
                        resultList.Add(new SyncResult()
                        {
                            WH_ID = repTemplate.WH_ID,
                            DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("InvInfoService_000611"), item.OWNER_ID, item.SKU_ID) + ex.Message
                        });
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000613"), true, ex.Message);
                    }
                }
            }

            // This holds the results of every plan, or only the last plan's task results when
            // IsAppendRes is false.
            return resultList;

        }

        #endregion

        /// <summary>
        /// 库存转补货库存: a ReplenishmentRenturnInv copy of the inventory row, registered in invMap so
        /// the quantities left after the tasks are written back onto the original row
        /// </summary>
        private ReplenishmentRenturnInv ConvertInvToReplInv(vinventory inv)
        {
            // The working copy is built from the inventory row, so its quantities can change
            // during planning without changing the row.
            var repInv = new ReplenishmentRenturnInv(inv);
            // The copy is registered only when invMap has been set. Each new copy becomes its own
            // key pointing at the row it came from.
            invMap?.Add(repInv, inv);
            return repInv;
        }
    }
}
