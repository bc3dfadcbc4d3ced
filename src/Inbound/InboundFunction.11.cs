/*
 * Builds putaway tasks for the detail lines of one receipt and, when asked, writes them. It first
 * loads the receipt, its inventory, existing tasks, locations and cached owner, SKU and rule data.
 * Each detail line then reuses stored tasks if already processing, is skipped if finished, or
 * passes inventory checks and walks the active lines of its putaway rule in sequence order. For
 * each rule line a strategy and a location-group enumerator supply candidates, which are ordered,
 * validated in batches and filled until the quantity is placed. PutawayTaskList collects every new
 * task so later lines see them, and ExecutePutawayTask writes the result unless part-commit
 * already did, while transaction IDs and business logs go to background tasks.
 */
namespace SCM.WMS7.Service.Inbound
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.EntityFrameworkCore;
    using Quantum.Applications.Workflow;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.BaseClass.WebUIClass;
    using Quantum.FrameWorkCore.BaseClasses.Tree;
    using Quantum.FrameWorkCore.CommonAttributes.ModelAttr;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.CommonModels.Const;
    using Quantum.FrameWorkCore.CommonModels.DataModelConst;
    using Quantum.FrameWorkCore.CommonModels.FeatureEnum;
    using Quantum.FrameWorkCore.CommonModels.ModelExtend;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Extensions;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.Utility;
    using Quantum.FrameWorkCore.WebServer;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using SCM.Contract.Common.IService.IInterfaceCallExtension;
    using SCM.Contract.Configration.IService;
    using SCM.Contract.ConvertValue.IService;
    using SCM.Contract.WMS7.IService;
    using SCM.Contract.WMS7.IService.ServiceClient;
    using SCM.Contract.WMS7.IService.ServiceClient.IWmsService;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Other.Options;
    using SCM.WMS7.DTO.Search;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.ExtensionInterface;
    using SCM.WMS7.Service.Common.LocationRule;
    using SCM.WMS7.Service.Common.PReceipt;
    using SCM.WMS7.Service.Common.PutawayLoc;
    using SCM.WMS7.Service.Common.PutawayLoc.LocCollect;
    using SCM.WMS7.Service.Common.PutawayLoc.PutawaySort;
    using SCM.WMS7.Service.Common.PutawayLocGroup;
    using SCM.WMS7.Service.Common.PutawayStrategy;
    using SCM.WMS7.Service.Common.PutawayStrategy.PutawayRule;
    using SCM.WMS7.Service.Common.Replenishment;
    using SCM.WMS7.Service.Common.Rule;
    using SCM.WMS7.Service.Common.SkuMutex;
    using SCM.WMS7.Service.Inventory;
    using SCM.WMS7.Service.Inventory.OperationExtension;

    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 创建上架任务
        /// </summary>
        /// <param name="putawayTaskInfo"></param>
        /// <returns></returns>
        public List<SyncResult> GeneratePutawayTask(PutawayTaskInfo putawayTaskInfo, bool removeYFlagWhenError = false)
        {
            // Start time for the elapsed-time log lines; each later log subtracts this from
            // DateTime.Now, so the reported milliseconds are cumulative from method entry rather
            // than per step.
            var watch = DateTime.Now;
            // Result rows for the caller: failures per detail line, successes carrying the
            // suggested location in OTHER_INFO, and at most one row for the final write. On a
            // failed write with removeYFlagWhenError the earlier rows are cleared first.
            List<SyncResult> lstReturn = new List<SyncResult>();
            // Providers gathered from every strategy batch of every line; they are handed to
            // ExecutePutawayTask in the single write at the end.
            List<PutawayStrategyProvider> putawayProviders = new List<PutawayStrategyProvider>();

            // Rule details keyed by PUTAWAY_RULE_ID, filled lazily in the same-LPN branch so each
            // rule's details are queried at most once per call.
            Dictionary<string, List<putaway_rule_detail>> rules = new Dictionary<string, List<putaway_rule_detail>>();

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            // All repositories, the unit of work and the caches come from this context, so they
            // share one scope with the strategies, location groups and helpers that receive the
            // same context further down.
            IWmsWorkContext context = putawayTaskInfo.UnityContainer;
            var receiptDetailHistoryRepository = context.Resolve<CrudRepository<receipt_detail_history>>();
            var putawayDetailRepository = context.Resolve<CrudRepository<putaway_detail>>();
            var putawayRuleDetailRepository = context.Resolve<CrudRepository<putaway_rule_detail>>();
            var skuRepository = context.Resolve<CrudRepository<sku>>();
            var vInventoryRepository = context.Resolve<CrudRepository<vinventory>>();
            var skuLocRepository = context.Resolve<CrudRepository<sku_loc>>();
            var ownerRepository = context.Resolve<CrudRepository<owner>>();
            var uow = context.Resolve<UnitOfWork<scmwmsContext>>();
            var receiptRepository = context.Resolve<CrudRepository<receipt>>();
            var crudRepositoryBase = context.Resolve<CrudRepositoryBase>();
            var putawayRuleSortRepository = context.Resolve<CrudRepository<putaway_rule_sort>>();
            var cacheOwnerInfo = context.Resolve<CacheOwnerInfo>();
            var wh = CommonMethod.GetWh(context);

            // Turns off automatic change detection on the shared DbContext; with it off EF Core
            // does not scan tracked entities for changes on SaveChanges, and this method does not
            // switch it back on.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // The mutex service is initialized per SKU and per rule line below and is given the
            // run's task list, so SKU mutual-exclusion checks see tasks created earlier in this
            // call.
            SkuPutawayMutexService skuPutawayMutexService = context.Resolve<SkuPutawayMutexService>();

            List<putaway_detail> PutawayDetailList_bak = null;
            // In combined mode the caller's lines are replaced by one summed line per SKU; the
            // originals stay in PutawayDetailList_bak because tasks are later split back across
            // them and the final write sends them.
            if (putawayTaskInfo.IsSkuCombine) //是否将上架数据按货品汇总
            {
                PutawayDetailList_bak = putawayTaskInfo.PutawayDetailList;
                putawayTaskInfo.PutawayDetailList = putawayTaskInfo.PutawayDetailList.GroupBy(n => n.SKU_ID).Select(n =>
                {
                    PutawayDetailEditDTO detailEditConvert = new PutawayDetailEditDTO();
                    // The template row is the first line that still has quantity left, falling
                    // back to the first line, so the merged row carries that line's LINE_ID, LOC,
                    // LPN and lot fields.
                    var first = n.FirstOrDefault(m => (m.RECEIVED_QTY > m.PUTAWAY_QTY)) ?? n.First();
                    first.MapTo(detailEditConvert);
                    putaway_detail putawayDetail = new putaway_detail();
                    detailEditConvert.MapTo(putawayDetail);
                    // Quantities are summed and the status takes the maximum. Example: lines
                    // received 10/put away 10 and received 5/put away 0 give a merged row received
                    // 15, put away 10, leaving 5 to place.
                    putawayDetail.RECEIVED_QTY = n.Sum(m => m.RECEIVED_QTY);
                    putawayDetail.PUTAWAY_QTY = n.Sum(m => m.PUTAWAY_QTY);
                    putawayDetail.PT_STATUS_SC = n.Max(m => m.PT_STATUS_SC);
                    return putawayDetail;
                }).ToList();

                // Grouping is by SKU_ID, so more than one merged row means several SKUs were
                // passed; combined mode then returns a single failure row and does no work.
                if (putawayTaskInfo.PutawayDetailList.Count > 1)
                {
                    lstReturn.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = putawayTaskInfo.Receipt_Id,
                        IS_OK = StringEx.CONST_NO,
                        ERROR_MSG = "货品汇总时只能包含一种货位"
                    });
                    return lstReturn;
                }

            }

            //筛选可用的上架策略库
            Dictionary<string, string> locStrategyValid = new Dictionary<string, string>();

            //筛选可用的上架策略条件
            Dictionary<string, Dictionary<string, string>> strategyConditionValid = new Dictionary<string, Dictionary<string, string>>();

            // Locations rejected by validation, keyed by rule line key plus location group
            // identity; they are removed from cached candidate lists and passed to the location
            // lookup on later visits to the same group.
            Dictionary<string, List<string>> strategyLocValidLoctions = new Dictionary<string, List<string>>();

            //筛选可用的上架策略库
            Dictionary<string, string> locRuleConditionValid = new Dictionary<string, string>();

            // Rule line keys (rule ID + line ID + SKU) whose evaluation produced no task for a
            // detail line; later detail lines of the same SKU skip those rule lines.
            List<string> condition = new List<string>();
            //记录的商品业务log
            Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
            // Scratch reference for the rejected-location list of the current group key; it is
            // reassigned from strategyLocValidLoctions before each use.
            List<string> waitingModifyLocGroupKeys = new List<string>();
            // Candidate location lists cached per group key once the strategy reports preCapacity,
            // so later detail lines reuse the list instead of calling GetPutawayLocByStrategy
            // again.
            Dictionary<string, List<string>> locGroupLocks = new Dictionary<string, List<string>>();

            // Capacity snapshots per LOC from GetLocList; a newer fetch replaces the entry, and
            // the snapshots are reused by validation across batches and detail lines.
            Dictionary<string, PutawayLocValid> validLocCapacity = new Dictionary<string, PutawayLocValid>();
            // Detail lines that received tasks, with putaway_task_detail attached; a non-empty
            // list together with IsGenerateTask and no part-commit triggers the final write.
            List<putaway_detail> returnModifyPutawayDetailList = new List<putaway_detail>();
            // First detail line seen per transaction ID, whether it succeeded or failed; passed to
            // UpdatePutawayDetailTransactionIDs when GenerateType asks for it.
            Dictionary<string, putaway_detail> transPutawayDetails = new Dictionary<string, putaway_detail>();

            // Every task created in this call, in creation order; strategies, the mutex service,
            // validation and the same-LPN lookup read it, so capacity and mutex checks account for
            // tasks made earlier in the same call.
            List<putaway_task_detail> PutawayTaskList = new List<putaway_task_detail>();

            // Receipt header; its WH_ID is copied onto each new task.
            var receipt = receiptRepository.GetByID(putawayTaskInfo.Receipt_Id);

            // Batch size for location validation: fewer than 10 detail lines validate one location
            // at a time, otherwise locations are fetched in batches of the warehouse thread count.
            var thread = putawayTaskInfo.PutawayDetailList.Count < 10 ? 1 : CacheMethod.GetWhThreadCount("");

            var skuALl = putawayTaskInfo.PutawayDetailList.Select(q => q.SKU_ID).ToArray();
            // The owner comes from the first line and drives all caching and queries, so the lines
            // are expected to share one owner; an empty list makes FirstOrDefault return null and
            // this line throw.
            var ownerid = putawayTaskInfo.PutawayDetailList.FirstOrDefault().SKU_OWNER_ID;

            //数据缓存优化
            CacheOwnerInfo cacheOwner = context.Resolve<CacheOwnerInfo>();
            // Preloads owner, SKU and SKU-rule rows for every SKU in the list so the per-line
            // lookups below read from cache.
            cacheOwner.AddOwners(new[] { ownerid });
            cacheOwner.AddSkus(ownerid, skuALl);
            cacheOwner.AddSkuRules(ownerid, skuALl);

            CacheRuleInfo cacheRule = context.Resolve<CacheRuleInfo>();
            var skus = cacheOwner.GetSkus(ownerid, skuALl);

            // Rule IDs to preload are the SKUs' own rules plus the owner's default, with nulls and
            // duplicates dropped; AssignRuleId is not part of this set.
            var rules_2 = cacheOwner.GetSkuRules(ownerid, skuALl).Select(n => n.PUTAWAY_RULE_ID).RemoveNull().Distinct().ToList();
            rules_2.Add(cacheOwner.GetOwner(ownerid).PUTAWAY_RULE_ID);
            var ruleIds = rules_2.RemoveNull().Distinct().ToArray();
            cacheRule.AddPutawayRules(ruleIds);
            cacheRule.AddPutawayRuleDetails(ruleIds);
            cacheRule.AddPutawayRuleOrderFilters(ruleIds);
            cacheRule.AddPutawayRuleReceivingFilters(ruleIds);
            cacheRule.AddPutawayRuleSkuFilters(ruleIds);

            // Receipt history for the whole receipt, read untracked once; each line later finds
            // its history row by GUID.
            List<receipt_detail_history> receiptDetailHistories = uow.DataContext.receipt_detail_history.Where(d => d.RECEIPT_ID == putawayTaskInfo.Receipt_Id).AsNoTracking().ToList();

            // A case-insensitive FROM_TABLE check on the first line decides QC mode for all lines;
            // QC details and their histories are loaded only then, otherwise the QC lists stay
            // null.
            bool isQcTask = putawayTaskInfo.PutawayDetailList.FirstOrDefault().FROM_TABLE.ToUpper().Equals("QC_DETAIL_HISTORY");
            var qcListForHis = isQcTask ? uow.DataContext.qc_detail.Where(d => d.RECEIPT_ID == putawayTaskInfo.Receipt_Id).AsNoTracking().ToList() : null;
            var qcidlist = qcListForHis == null ? null : qcListForHis.Select(s => s.QC_ID).ToList();
            var qcHisList = qcListForHis == null ? null : uow.DataContext.qc_detail_history.Where(d => qcidlist.Contains(d.QC_ID)).AsNoTracking().ToList();

            // Existing tasks of this receipt, restricted to the original lines' IDs in combined
            // mode; lines already in processing return these instead of getting new tasks.
            List<putaway_task_detail> putawayTaskDetailList_Combine = null;
            if (putawayTaskInfo.IsSkuCombine)
            {
                var lineIds = PutawayDetailList_bak.Select(n => n.LINE_ID).ToList();
                putawayTaskDetailList_Combine = uow.DataContext.putaway_task_detail.AsNoTracking().Where(w => w.RECEIPT_ID == putawayTaskInfo.Receipt_Id && lineIds.Contains(w.PT_LINE_ID)).ToList();
            }
            else
            {
                putawayTaskDetailList_Combine = uow.DataContext.putaway_task_detail.AsNoTracking().Where(w => w.RECEIPT_ID == putawayTaskInfo.Receipt_Id).ToList();
            }

            List<putaway_task_detail> putawayTaskDetailLpnModels = null;

            //如果是同lpn 上架到 同货位才需要
            if (putawayTaskInfo.IsSameSkuLpnToSameLoc)
            {
                // Loaded only for same-SKU LPN placement: all processing tasks of the owner, from
                // any receipt, so an LPN can be sent where an earlier task already points.
                putawayTaskDetailLpnModels = uow.DataContext.putaway_task_detail.AsNoTracking().Where(w => w.OWNER_ID == ownerid && w.PT_STATUS_SC == PutawayStatus.Processing).ToList();
            }

            List<sku_replenishment> skuReps = null;

            // Replenishment settings are loaded only when a missing location must raise an error;
            // they select which of two messages is thrown.
            if (putawayTaskInfo.IsMustHasSkuRep)
            {
                skuReps = uow.DataContext.sku_replenishment.AsNoTracking().Where(q => q.OWNER_ID == ownerid && skuALl.Contains(q.SKU_ID)).ToList();
            }

            List<vinventory> vinvs = null;
            Dictionary<string, vinventory> dicVinventory = new Dictionary<string, vinventory>();
            // Combined mode reads inventory of the single SKU at the merged line's LOC, optionally
            // narrowed by lot produce date and SKU property, and folds the matching rows into one
            // by summing INV_QTY and AVAILABLE_QTY.
            if (putawayTaskInfo.IsSkuCombine)
            {
                var skuId = putawayTaskInfo.PutawayDetailList.First().SKU_ID;
                var locId = putawayTaskInfo.PutawayDetailList.First().LOC;
                var vinvQueryable = uow.DataContext.vinventory.Where(d => d.RECEIPT_ID == putawayTaskInfo.Receipt_Id && d.SKU_ID == skuId && d.LOC == locId).AsNoTracking();
                if (putawayTaskInfo.LotInfo != null)
                {
                    var lotInfo = putawayTaskInfo.LotInfo;
                    if (lotInfo.PRODUCE_DATE != null)
                    {
                        vinvQueryable = vinvQueryable.Where(n => n.PRODUCE_DATE == lotInfo.PRODUCE_DATE);
                    }
                    if (!string.IsNullOrEmpty(lotInfo.SKU_PROPERTY))
                    {
                        vinvQueryable = vinvQueryable.Where(n => n.SKU_PROPERTY == lotInfo.SKU_PROPERTY);
                    }
                }
                // The first row of each group is altered in memory; the query is AsNoTracking, so
                // the summed values are not tracked as changes.
                vinvs = vinvQueryable.ToList().GroupBy(n => n.SKU_ID).Select(n =>
                {
                    var item = n.First();
                    item.INV_QTY = n.Sum(m => m.INV_QTY);
                    item.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY);
                    return item;
                }).ToList();
            }
            else
            {
                vinvs = uow.DataContext.vinventory.Where(d => d.RECEIPT_ID == putawayTaskInfo.Receipt_Id).AsNoTracking().ToList();
            }
            // Dictionary.Add throws if two inventory rows produce the same GetKey value, so the
            // key must be unique per row.
            foreach (var vinv in vinvs)
            {
                string dicKey = GetKey(vinv, putawayTaskInfo);
                dicVinventory.Add(dicKey, vinv);
            }

            // Locations of the detail lines, loaded once for the IS_LOSE_ID check in the loop.
            List<string> locids = putawayTaskInfo.PutawayDetailList.Select(s => s.LOC).Distinct().ToList();

            var locations = crudRepositoryBase.GetByQuery<location>(q => locids.Contains(q.LOC), true);

            var endWatch = DateTime.Now - watch;
            LogEx.LogInfo(C.R($"GeneratePutawayTask,查询，耗时:{endWatch.TotalMilliseconds}ms"));

            LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单ID[{receipt?.RECEIPT_ID}]循环上架明细开始"));

            // Per-line order of checks: reuse processing tasks, skip finished or fully placed
            // lines, resolve history, apply partial and inventory checks, try same-LPN reuse, then
            // walk the rule lines.
            foreach (var putawaydetail in putawayTaskInfo.PutawayDetailList)
            {
                var hisguid = string.Empty;

                LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单ID[{receipt?.RECEIPT_ID}],上架明细行号[{putawaydetail?.LINE_ID}]开始处理"));
                // A processing line returns its stored tasks and a success row; if none are found
                // it falls through and gets new tasks like a pending line.
                if (putawaydetail.PT_STATUS_SC == PutawayStatus.Processing) //执行中的任务从已经生成的任务里面获取
                {
                    if (putawayTaskInfo.IsSkuCombine)
                    {
                        // In combined mode all processing tasks of the original lines count,
                        // narrowed to the current user when IsAssigned.
                        var ptTaskSaveModels = putawayTaskDetailList_Combine.Where(w => w.PT_STATUS_SC == PutawayStatus.Processing);

                        if (putawayTaskInfo.IsAssigned)
                        {
                            ptTaskSaveModels = ptTaskSaveModels.Where(n => n.ASSIGN_BY == user.UserID);
                        }

                        // Materialized so the Count, AddRange and First calls below do not rerun
                        // the query.
                        ptTaskSaveModels = ptTaskSaveModels.ToList();
                        if (ptTaskSaveModels.Count() > 0)
                        {
                            //将单据存起来
                            if (putawayTaskInfo.PutawayTaskList != null) putawayTaskInfo.PutawayTaskList.AddRange(ptTaskSaveModels);
                            lstReturn.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = putawayTaskInfo.Receipt_Id,
                                DATA_LINE_ID = putawaydetail.LINE_ID.ToString(),
                                IS_OK = StringEx.CONST_YES,
                                OTHER_INFO = ptTaskSaveModels.First().SUGGEST_LOC,
                                ERROR_MSG = ""
                            });
                            continue;
                        }
                    }
                    else
                    {
                        // The first stored task with this PT_LINE_ID is returned; its PUTAWAY_QTY
                        // is overwritten with the line's open quantity before it goes into the
                        // caller's list.
                        var ptTaskSaveModel = putawayTaskDetailList_Combine.FirstOrDefault(w => w.PT_LINE_ID == putawaydetail.LINE_ID);
                        if (ptTaskSaveModel != null)
                        {
                            //将单据存起来
                            if (putawayTaskInfo.PutawayTaskList != null)
                            {
                                ptTaskSaveModel.PUTAWAY_QTY = CommonMethod.GetDecReduce(putawaydetail.RECEIVED_QTY, putawaydetail.PUTAWAY_QTY);
                                putawayTaskInfo.PutawayTaskList.Add(ptTaskSaveModel);
                            }

                            lstReturn.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = putawayTaskInfo.Receipt_Id,
                                DATA_LINE_ID = putawaydetail.LINE_ID.ToString(),
                                IS_OK = StringEx.CONST_YES,
                                OTHER_INFO = ptTaskSaveModel.SUGGEST_LOC,
                                ERROR_MSG = ""
                            });
                            continue;
                        }
                    }
                }

                // Complete or closed lines and lines with nothing left to place produce no result
                // row.
                if (putawaydetail.PT_STATUS_SC == PutawayStatus.Complete || putawaydetail.PT_STATUS_SC == PutawayStatus.Closed)
                {
                    continue;
                }

                if (putawaydetail.PUTAWAY_QTY >= putawaydetail.RECEIVED_QTY)
                {
                    continue;
                }

                hisguid = putawaydetail.FROM_GUID;
                // For QC lines FROM_GUID points at a QC history row; its QC detail's RECEIVED_ID
                // is used instead so the receipt history lookup finds the receiving row. If either
                // QC row is missing, FROM_GUID is used as is.
                if (isQcTask)
                {
                    qc_detail_history qchisModel = qcHisList.Find(f => f.GUID.Equals(hisguid));
                    if (qchisModel != null)
                    {
                        qc_detail qc = qcListForHis.Find(f => f.QC_ID == qchisModel.QC_ID && f.LINE_ID == qchisModel.QC_LINE_ID);
                        if (qc != null)
                        {
                            hisguid = qc.RECEIVED_ID;
                        }
                    }
                }

                // Log transaction ID plus line ID, so each detail line gets its own business-log
                // bucket and its own entry in transPutawayDetails.
                var transactionId = $"{LogEx.GetTransactionId()}-{putawaydetail.LINE_ID}";

                if (!dicLogBusinessList.ContainsKey(transactionId))
                {
                    dicLogBusinessList.Add(transactionId, new List<string>());
                }
                dicLogBusinessList[transactionId].Add(C.R("Inbound_000042") + putawaydetail.SKU_ID);

                // recHis may be null; it is passed on to rule validation and location lookup as
                // found.
                var recHis = receiptDetailHistories.Find(q => q.GUID.Equals(hisguid));
                List<putaway_task_detail> models = new List<putaway_task_detail>();


                var lpn = putawaydetail.LPN_ID;

                //指定货位是否留空lpn
                var loc_loseid = locations.Find(f => f.LOC == putawaydetail.LOC);
                // A target location flagged IS_LOSE_ID "Y" is looked up in inventory under the LPN
                // "N/A" instead of the line's LPN.
                if (loc_loseid != null && loc_loseid.IS_LOSE_ID == "Y")
                {
                    lpn = "N/A";
                }

                var lpnKey = this.GetKey(putawaydetail, putawayTaskInfo, lpn);
                // A missing key leaves vinv null, which the part-putaway check ignores and the
                // inventory check rejects.
                var vinv = dicVinventory.ContainsKey(lpnKey) ? dicVinventory[lpnKey] : null;

                // Open quantity for this line; rule lines below reduce it as tasks are created,
                // and it is the stop condition of the rule loop.
                var toQty = CommonMethod.GetDecReduce(putawaydetail.RECEIVED_QTY, putawaydetail.PUTAWAY_QTY);

                //检查是否为部分上架
                if (putawayTaskInfo.AllowPartPutaway && vinv != null)
                {
                    // With part putaway allowed, a positive available quantity smaller than the
                    // open quantity caps the task quantity. Example: 10 open and 6 available gives
                    // 6; 0 available leaves 10.
                    if ((vinv.AVAILABLE_QTY > default(decimal)) && (vinv.AVAILABLE_QTY < toQty))
                    {
                        toQty = vinv.AVAILABLE_QTY ?? 0;
                        if (toQty == decimal.Zero)
                        {
                            dicLogBusinessList[transactionId].Add(C.R("InboundReceivingFunction_Check15"));
                            lstReturn.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = putawayTaskInfo.Receipt_Id,
                                DATA_LINE_ID = $"{putawaydetail.LINE_ID}",
                                IS_OK = StringEx.CONST_NO,
                                ERROR_MSG = string.Format(C.R("InboundReceivingFunction_Check16"), putawaydetail.LINE_ID)
                            });
                            if (!transPutawayDetails.ContainsKey(transactionId))
                            {
                                transPutawayDetails.Add(transactionId, putawaydetail);
                            }
                            continue;
                        }
                    }
                }

                //检查库存
                if (putawayTaskInfo.IsCheckInv)
                {
                    // When inventory is checked, a missing inventory row or too little available
                    // fails the line with a result row and skips it.
                    if ((vinv == null) || (vinv.AVAILABLE_QTY < toQty))
                    {
                        dicLogBusinessList[transactionId].Add(C.R("Inbound_000045"));
                        lstReturn.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = putawayTaskInfo.Receipt_Id,
                            DATA_LINE_ID = $"{putawaydetail.LINE_ID}",
                            IS_OK = StringEx.CONST_NO,
                            ERROR_MSG = string.Format(C.R("Inbound_000044"), putawaydetail.LINE_ID)
                        });
                        //只有第一次的线程出现的问题才会记录
                        if (!transPutawayDetails.ContainsKey(transactionId))
                        {
                            transPutawayDetails.Add(transactionId, putawaydetail);
                        }
                        continue;
                    }
                }
                dicLogBusinessList[transactionId].Add(C.R("Inbound_000046"));

                //是否lpn上架

                if (!CommonMethod.CheckIsNull(putawaydetail.LPN_ID) && putawayTaskInfo.IsSameSkuLpnToSameLoc)
                {
                    //是否同lpn
                    if ((putawayTaskDetailLpnModels != null && putawayTaskDetailLpnModels.Any()) || (PutawayTaskList != null && PutawayTaskList.Any()))
                    {
                        // The matching task is looked for first among the owner's stored
                        // processing tasks, then among tasks made in this call; its SUGGEST_LOC
                        // becomes this line's location for the whole open quantity.
                        var ptTaskSaveModel = GetPutawayTaskDetail(putawayTaskInfo.IsSameLpnToSameLoc, putawaydetail, putawayTaskDetailLpnModels) ?? GetPutawayTaskDetail(putawayTaskInfo.IsSameLpnToSameLoc, putawaydetail, PutawayTaskList);

                        if (ptTaskSaveModel != null)
                        {
                            var model = GeneratePutawayTaskDetail(putawaydetail, toQty, ptTaskSaveModel.SUGGEST_LOC, putawayTaskInfo);
                            model.WH_ID = receipt.WH_ID;
                            if (putawayTaskInfo.IsAssigned)
                            {
                                model.IS_ASSIGN = StringEx.CONST_YES;
                                model.ASSIGN_BY = user.UserID;
                                model.ASSIGN_DATE = DateTime.Now;
                            }

                            if (!string.IsNullOrWhiteSpace(ptTaskSaveModel.PUTAWAY_RULE_ID))
                            {
                                if (rules.ContainsKey(ptTaskSaveModel.PUTAWAY_RULE_ID))
                                {
                                    //这个location的适用策略中是否存在
                                    var detail = rules[ptTaskSaveModel.PUTAWAY_RULE_ID].FirstOrDefault(f => f.LINE_ID == ptTaskSaveModel.PUTAWAY_RULE_LINE_ID);
                                    if (detail != null)
                                    {
                                        model.IS_CREATE_DEVICE_TASK = detail.IS_GENERATE_DEVICE_TASK;
                                    }
                                    else
                                    {
                                        model.IS_CREATE_DEVICE_TASK = ptTaskSaveModel.IS_CREATE_DEVICE_TASK;
                                    }
                                }
                                else
                                {
                                    // A rule's details are read once and kept in rules for later
                                    // lines of this call.
                                    var detailsModel = crudRepositoryBase.GetByQueryAsync<putaway_rule_detail>(q => q.PUTAWAY_RULE_ID == ptTaskSaveModel.PUTAWAY_RULE_ID).Result;

                                    rules.Add(ptTaskSaveModel.PUTAWAY_RULE_ID, detailsModel);

                                    //这个location的适用策略中是否存在
                                    var detail = detailsModel.FirstOrDefault(f => f.LINE_ID == ptTaskSaveModel.PUTAWAY_RULE_LINE_ID);
                                    if (detail != null)
                                    {
                                        model.IS_CREATE_DEVICE_TASK = detail.IS_GENERATE_DEVICE_TASK;
                                    }
                                    else
                                    {
                                        model.IS_CREATE_DEVICE_TASK = ptTaskSaveModel.IS_CREATE_DEVICE_TASK;
                                    }
                                }
                            }

                            model.IS_CREATE_DEVICE_TASK = ptTaskSaveModel.IS_CREATE_DEVICE_TASK;
                            model.PUTAWAY_RULE_ID = ptTaskSaveModel.PUTAWAY_RULE_ID;
                            model.PUTAWAY_RULE_LINE_ID = ptTaskSaveModel.PUTAWAY_RULE_LINE_ID;

                            // The new task goes into both models and the run-wide list so later
                            // lines and strategies see it.
                            models.Add(model);
                            PutawayTaskList.Add(model);


                            //将单据存起来
                            if (putawayTaskInfo.PutawayTaskList != null) putawayTaskInfo.PutawayTaskList.AddRange(models);

                            //累加在途数量
                            putawaydetail.PUTAWAY_QTY = putawaydetail.PUTAWAY_QTY + toQty;
                            // PUTAWAY_QTY grows by the placed quantity, so the line counts as
                            // covered for later checks in this call.
                            putawaydetail.TRANSACTION_ID = transactionId;

                            //只有真正生成上架任务的时候才需要添加该集合,sku_loc逻辑
                            if (putawayTaskInfo.IsGenerateTask)
                            {
                                // Only when tasks are really generated is the line queued for the
                                // final write and the SKU's last location refreshed in a
                                // background task started without waiting for it.
                                putawaydetail.putaway_task_detail = models;
                                returnModifyPutawayDetailList.Add(putawaydetail);

                                sku_loc skulocmodel = new sku_loc();

                                skulocmodel.OWNER_ID = putawaydetail.OWNER_ID;
                                skulocmodel.SKU_ID = putawaydetail.SKU_ID;
                                skulocmodel.LAST_PT_LOC = model.LOC;

                                new ScopedTask(() =>
                                {
                                    UpdataSkuLoc(skulocmodel, user, userssid, putawayTaskInfo.WH);
                                }).Start();
                            }

                            dicLogBusinessList[transactionId].Add(string.Format(C.R("InboundReceivingFunction_Check17"), putawaydetail.SKU_ID,
                            model.LOC, toQty));

                            if (!transPutawayDetails.ContainsKey(transactionId))
                            {
                                transPutawayDetails.Add(transactionId, putawaydetail);
                            }

                            // This branch ends the line with a success row; the rule lines are not
                            // consulted.
                            lstReturn.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = putawayTaskInfo.Receipt_Id,
                                DATA_LINE_ID = $"{putawaydetail.LINE_ID}",
                                IS_OK = StringEx.CONST_YES,
                                OTHER_INFO = model.SUGGEST_LOC,
                                ERROR_MSG = ""
                            });
                            continue;
                        }
                    }
                }




                // Lines whose SKU is not in the cache, or whose rule is missing or inactive, are
                // only logged and recorded in transPutawayDetails; they add no SyncResult row.
                var sku = skus.Find(q => q.SKU_ID.Equals(putawaydetail.SKU_ID));

                if (sku == null)
                {
                    dicLogBusinessList[transactionId].Add(string.Format(C.R("Inbound_000047"), putawaydetail.SKU_ID));

                    if (!transPutawayDetails.ContainsKey(transactionId))
                    {
                        transPutawayDetails.Add(transactionId, putawaydetail);
                    }
                    continue;
                }
                putaway_rule rule = null;
                var skurule = cacheOwner.GetSkuRule(ownerid, putawaydetail.SKU_ID);
                string ruleId = null;
                // Rule choice: the caller's AssignRuleId first, else the SKU's putaway rule, else
                // the owner's default.
                if (!string.IsNullOrEmpty(putawayTaskInfo.AssignRuleId))
                {
                    ruleId = putawayTaskInfo.AssignRuleId;
                }
                else
                {
                    ruleId = skurule?.PUTAWAY_RULE_ID ?? cacheOwner.GetOwner(ownerid)?.PUTAWAY_RULE_ID;
                }

                if (!string.IsNullOrEmpty(ruleId))
                {
                    rule = cacheRule.GetPutawayRule(ruleId);
                }

                if (rule == null || rule.IS_ACTIVE.Equals(StringEx.CONST_NO))
                {
                    dicLogBusinessList[transactionId].Add(string.Format(C.R("Inbound_000048"), sku.SKU_ID));
                    if (!transPutawayDetails.ContainsKey(transactionId))
                    {
                        transPutawayDetails.Add(transactionId, putawaydetail);
                    }
                    continue;
                }
                // 根据策略获取的货位(拿到此品对应的上架规则).
                var putRules = cacheRule.GetPutawayRuleDetails(ruleId).Where(n => n.IS_ACTIVE == StringEx.CONST_YES).OrderBy(s => s.SEQ_NO).ToList();
                // putRules holds the active rule lines in SEQ_NO order; earlier lines get the
                // first chance to place quantity.
                dicLogBusinessList[transactionId].Add(string.Format(C.R("Inbound_000049"), ruleId, putRules.Count.ToString()));
                // Used twice: open replenishments are those outside these statuses and without
                // MOVE_ID, while the picking-task lookup wants finished ones that have a MOVE_ID.
                var completedStatus = new[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
                // The locations that open replenishments go to, which the location checks (LOC_REP_UNCONFIRM_QTY) read.
                repUnconfirmLocIds =
                    crudRepositoryBase.GetQueryableByQuery<replenishment>(n => !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC) && string.IsNullOrEmpty(n.MOVE_ID), false).Select(n => n.TO_LOC).Distinct().ToList().ToHashSet();

                // Cleared only when single-location placement fills its location, which ends the
                // rule loop for this line.
                bool isBreak = true;

                // 依次检查规则是否满足
                foreach (var rule_ in putRules)
                {
                    if (!isBreak)
                        break;

                    Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单[{receipt?.RECEIPT_ID}]上架规则明细行[{rule_.LINE_ID}]开始处理"));

                    var strategy = CacheMethod.GetPutawayStrategy(rule_.PUTAWAY_STRATEGY_ID, context);

                    // A fresh strategy object per rule line and detail line; rule lines whose
                    // strategy is not valid are skipped.
                    var putawayStrategy = context.Resolve<IPutawayStrategyFactory>().CreateStrategy(strategy, putawaydetail);

                    if (!putawayStrategy.IsVaild())
                    {
                        continue;
                    }
                    //设置已经生成的处理任务
                    putawayStrategy.SetProcessingTask(PutawayTaskList);

                    //初始化MutexKey
                    skuPutawayMutexService.InitSku(putawaydetail.SKU_OWNER_ID ?? putawaydetail.OWNER_ID, putawaydetail.SKU_ID);

                    // Key for caches shared across detail lines: lines of the same SKU under the
                    // same rule line share filters, rule conditions and candidate lists.
                    var key = rule_.PUTAWAY_RULE_ID + rule_.LINE_ID + putawaydetail.SKU_ID;
                    if (condition.Contains(key))
                    {
                        continue;
                    }
                    // Quantity fully placed by earlier rule lines stops the rule loop.
                    if (toQty <= decimal.Zero)
                    {
                        dicLogBusinessList[transactionId].Add(C.R("Inbound_000050"));
                        break;
                    }

                    var ruleCondition = string.Empty;
                    // isFilter means stop: the line's quantity is done, a single location is full,
                    // or building the rule condition failed; it breaks out of the batch and group
                    // loops.
                    var isFilter = false;
                    var sugGountLoc = new List<string>();
                    //策略门槛过滤
                    if (string.IsNullOrEmpty(rule_.FROM_LOC) || (!string.IsNullOrEmpty(rule_.FROM_LOC) && rule_.FROM_LOC.Equals(putawaydetail.LOC))) //有设置策略过滤FROM_LOC 为空时不过滤
                    {
                        dicLogBusinessList[transactionId].Add(string.Format(C.R("Inbound_000051"), rule_.PUTAWAY_RULE_ID, rule_.LINE_ID, rule_.PUTAWAY_STRATEGY_ID));

                        BuildPutawayStrategySortLog(rule_.PUTAWAY_STRATEGY_ID, transactionId, crudRepositoryBase, ref dicLogBusinessList);
                        // Order filters come from the rule line's non-empty ORDER_TYPE_SC,
                        // PACK_ID, LOT_TEMPLATE_ID, SKU_PROPERTY and SKU_ABC and are cached under
                        // key + "ORDER".
                        Dictionary<string, string> orderFilters = new Dictionary<string, string>();

                        if (strategyConditionValid.ContainsKey(key + $"ORDER"))
                        {
                            strategyConditionValid.TryGetValue(key + $"ORDER", out orderFilters);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(rule_.ORDER_TYPE_SC))
                            {
                                orderFilters.Add("ORDER_TYPE_SC", rule_.ORDER_TYPE_SC);
                            }
                            if (!string.IsNullOrEmpty(rule_.PACK_ID))
                            {
                                orderFilters.Add("PACK_ID", rule_.PACK_ID);
                            }
                            if (!string.IsNullOrEmpty(rule_.LOT_TEMPLATE_ID))
                            {
                                orderFilters.Add("LOT_TEMPLATE_ID", rule_.LOT_TEMPLATE_ID);
                            }
                            if (!string.IsNullOrEmpty(rule_.SKU_PROPERTY))
                            {
                                orderFilters.Add("SKU_PROPERTY", rule_.SKU_PROPERTY);
                            }
                            if (!string.IsNullOrEmpty(rule_.SKU_ABC))
                            {
                                orderFilters.Add("SKU_ABC", rule_.SKU_ABC);
                            }
                            strategyConditionValid.Add(key + $"ORDER", orderFilters);
                        }
                        //商品,入库单,储位区域
                        if (orderFilters.Count > 0 || cacheRule.GetPutawayRuleOrderFilters(ruleId).Count > 0 || cacheRule.GetPutawayRuleReceivingFilters(ruleId).Count > 0 || cacheRule.GetPutawayRuleSkuFilters(ruleId).Count > 0)
                        {
                            // If any order, receiving or SKU filter applies,
                            // PutawayRuleReceiptValidate decides; a true result skips this rule
                            // line.
                            dicLogBusinessList[transactionId].Add(C.R("Inbound_000052"));
                            if (PutawayRuleReceiptValidate(transactionId, dicLogBusinessList, orderFilters, receipt, putawaydetail, rule_, recHis, sku, cacheOwnerInfo, cacheRule))
                            {
                                continue;
                            }
                        }

                        // Location grouping is picked by the rule's LOC_GROUP_MODE, defaulting to
                        // AllocateCapacity, configured with the rule and passage priority, and
                        // initialized before it is enumerated.
                        var locgroup = context.Resolve<IPutawayLocGroup>(string.IsNullOrEmpty(rule_.LOC_GROUP_MODE) ? LocGroupMode.AllocateCapacity.ToString() : rule_.LOC_GROUP_MODE);

                        locgroup.SetPTOptions(new PutawayOptions() { PutawayType = PtType.Basic.ToString(), PriorityPassage = putawayTaskInfo.PriorityPassage, Rule = rule_ });
                        locgroup.Init();

                        //ExpandFirst必须按照储位的来判断，处理一个储位完了再取下一个;
                        string replenishLastPTLoc = null;
                        if (strategy.BUSINESS_TYPE == PutawayBusinessType.PickingTask.OrdinalCode())
                        {
                            //按拣货任务上架，按分配包装单位建最多的补货目标储位作为上架策略获取库位的 上次货位 IS_PRIOR_LAST_PTLOC
                            var dt = DateTime.Now.Date.AddDays(-7);
                            // Picking-task strategies use the target location of the newest
                            // finished replenishment of this SKU executed since midnight seven
                            // days ago; empty string if none. Example: run on the 10th, rows
                            // executed on the 3rd or later qualify.
                            replenishLastPTLoc = crudRepositoryBase.GetQueryableByQuery<replenishment>(
                                    n => n.OWNER_ID == putawaydetail.OWNER_ID
                                      && n.SKU_ID == putawaydetail.SKU_ID
                                      && completedStatus.Contains(n.REPLENISHMENT_STATUS_SC)
                                      && !string.IsNullOrEmpty(n.MOVE_ID)
                                      && n.EXECUTE_DATE >= dt)
                                .OrderByDescending(n => n.EXECUTE_DATE)
                                .Select(n => n.TO_LOC).FirstOrDefault() ?? String.Empty;
                        }

                        foreach (var putLocGroup in locgroup)
                        {
                            Quantum.FrameWorkCore.Log.LogEx.LogInfo("GeneratePutawayTask,巷道条件" + putLocGroup.RuleCondition);
                            var groupRuleCondition = putLocGroup.RuleCondition;
                            // Group key extends the rule line key with the group identity, so
                            // rejected and cached locations are tracked per group.
                            var locGroupKey = key + putLocGroup.GroupIdentify;

                            // First visit to a group computes candidates; later visits with a
                            // cached list reuse it minus newly rejected locations.
                            if (!locGroupLocks.ContainsKey(locGroupKey))
                            {
                                //得到有效的储位
                                if (strategyConditionValid.ContainsKey(key + $"LOC"))
                                {
                                    strategyConditionValid.TryGetValue(key + $"LOC", out locStrategyValid);
                                }
                                else
                                {
                                    // Location rules and the rule condition are cached per rule
                                    // line key; a condition failure is logged and ends this rule
                                    // line's group loop.
                                    locStrategyValid = GetLocRuleDic(rule_);
                                    strategyConditionValid.Add(key + $"LOC", locStrategyValid);
                                }

                                //得到规则条件
                                if (locRuleConditionValid.ContainsKey(key))
                                {
                                    locRuleConditionValid.TryGetValue(key, out ruleCondition);
                                }
                                else
                                {
                                    try
                                    {
                                        ruleCondition = GetPutawayRuleCondition(rule_, context, putawaydetail.SKU_OWNER_ID ?? putawaydetail.OWNER_ID, putawaydetail.SKU_ID);
                                    }
                                    catch (Exception ex)
                                    {
                                        dicLogBusinessList[transactionId].Add(ex.Message);
                                        isFilter = true;
                                        break;
                                    }
                                    locRuleConditionValid.Add(key, ruleCondition);
                                }

                                strategyLocValidLoctions.TryGetValue(locGroupKey, out waitingModifyLocGroupKeys);

                                var preCapacity = false;

                                // Rule, group and strategy conditions are merged into one filter;
                                // the full received quantity, not the open quantity, is passed
                                // along with the run's tasks.
                                sugGountLoc = GetPutawayLocByStrategy(context, rule_, sku, recHis, putawaydetail, waitingModifyLocGroupKeys, MergeRuleCondition(ruleCondition, groupRuleCondition, putawayStrategy.GetRuleCondition()), out preCapacity, putawaydetail.RECEIVED_QTY ?? 0, allGenerateputawaytaskList: PutawayTaskList);

                                Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单[{receipt?.RECEIPT_ID}]上架明细行号[{putawaydetail?.LINE_ID}]规则行号[{rule_.LINE_ID}]根据策略获取货位[{sugGountLoc.Count()}]个"));

                                dicLogBusinessList[transactionId].Add(C.R("Inbound_000053") + sugGountLoc.Count().ToString() + C.R("Inbound_000054"));

                                if (sugGountLoc.Any())
                                {
                                    //过滤掉其他有问题的，预约的货位
                                    var sugGountLocNew = context.Resolve<Common.Processor.LocAppointmentProcess.LocAppointmentProcess>().FilterLocs(sugGountLoc);

                                    // Reserved locations are dropped by the appointment filter,
                                    // and the dropped ones are logged.
                                    if (sugGountLocNew.Count != sugGountLoc.Count)
                                    {
                                        dicLogBusinessList[transactionId].Add(C.R($"货位{String.Join(",", sugGountLoc.Except(sugGountLocNew))}已被预约"));
                                        sugGountLoc = sugGountLocNew;
                                    }
                                }

                                if (sugGountLoc.Count() == 0)
                                {
                                    // On the last rule line with no candidates, IsMustHasSkuRep
                                    // throws, aborting the whole call; the message depends on
                                    // whether the SKU has a replenishment setting. Reference
                                    // equality with Last() identifies the final line.
                                    if (putawayTaskInfo.IsMustHasSkuRep && rule_ == putRules.Last())
                                    {
                                        if (skuReps?.FirstOrDefault(p => p.OWNER_ID == putawaydetail.OWNER_ID && p.SKU_ID == putawaydetail.SKU_ID) == null)
                                        {
                                            throw new BusinessException($"{C.R("SKU_ID")}{putawaydetail.SKU_ID},{C.R("InboundReceivingFunction_Check18")}");
                                        }
                                        throw new BusinessException($"{C.R("SKU_ID")}{putawaydetail.SKU_ID},{C.R("InboundReceivingFunction_Check19")}");
                                    }
                                    continue;
                                }

                                // Only lists flagged preCapacity are cached; the list object is
                                // then shared and edited in place on later visits.
                                if (preCapacity)
                                {
                                    locGroupLocks.Add(locGroupKey, sugGountLoc);
                                }
                            }
                            else
                            {
                                locGroupLocks.TryGetValue(locGroupKey, out sugGountLoc);

                                strategyConditionValid.TryGetValue(key + $"LOC", out locStrategyValid);

                                strategyLocValidLoctions.TryGetValue(locGroupKey, out waitingModifyLocGroupKeys);
                                // Locations rejected since caching are removed from the cached
                                // list before reuse; an empty result moves to the next group.
                                if (waitingModifyLocGroupKeys != null)
                                {
                                    foreach (var item in waitingModifyLocGroupKeys)
                                    {
                                        if (sugGountLoc.Contains(item))
                                        {
                                            sugGountLoc.Remove(item);
                                        }
                                    }

                                    locGroupLocks.Remove(locGroupKey);
                                    locGroupLocks.Add(locGroupKey, sugGountLoc);
                                }
                                dicLogBusinessList[transactionId].Add(C.R("Inbound_000053") + sugGountLoc.Count().ToString() + C.R("Inbound_000054"));

                                if (sugGountLoc.Count() == 0)
                                {
                                    continue;
                                }
                            }
                            var sortLocs = new List<string>();

                            // Last-location priority rotates the list: the last location first,
                            // then those after it, then those before it in reverse. Example:
                            // A,B,C,D with last C gives C,D,B,A; an absent last location leaves
                            // the order unchanged.
                            if (rule_.IS_PRIOR_LAST_PTLOC == "Y")//如果规则设置了先放在上次的储位
                            {
                                string locId = string.Empty; 

                                if (strategy.BUSINESS_TYPE != PutawayBusinessType.PickingTask.OrdinalCode())
                                {
                                    // Other strategies read the last location from sku_loc by SKU
                                    // owner and SKU; an empty string is used when there is none,
                                    // which matches no candidate.
                                    var sku_loc = skuLocRepository.GetByID(putawaydetail.SKU_OWNER_ID, putawaydetail.SKU_ID);
                                    locId = sku_loc == null ? "" : sku_loc.LAST_PT_LOC;
                                }
                                else
                                {
                                    locId = replenishLastPTLoc;
                                }

                                var lastIdex = sugGountLoc.IndexOf(locId);
                                if (lastIdex > -1)
                                {
                                    dicLogBusinessList[transactionId].Add(C.R("Inbound_000055") + locId + C.R("Inbound_000056 "));
                                }
                                lastIdex = lastIdex == -1 ? 0 : lastIdex;
                                sortLocs.AddRange(sugGountLoc.Skip(lastIdex).ToList());
                                if (lastIdex > 0)
                                {
                                    //从后面往上面获取
                                    for (int rIndex = lastIdex - 1; rIndex > -1; rIndex--)
                                    {
                                        sortLocs.Add(sugGountLoc[rIndex]);
                                    }
                                }
                            }
                            else
                            {
                                sortLocs = sugGountLoc;
                            }

                            //Log最终sortLocs：
                            dicLogBusinessList[transactionId].Add(C.R("Inbound_000057") + string.Join(",", sortLocs));

                            // nextPutawayLocValid reworks the list when the caller names a next
                            // location and suggestions.
                            if (!string.IsNullOrEmpty(putawayTaskInfo.nextLocId) && sortLocs.Count() > 0)
                            {
                                sortLocs = nextPutawayLocValid(sortLocs, putawayTaskInfo.nextLocId, putawayTaskInfo.nextSuggestLocs);
                            }

                            // Working copy used only to stop validation once enough room is found;
                            // toQty itself drops only when tasks are created.
                            var detailToQty = toQty;

                            dicLogBusinessList[transactionId].Add(C.R("Inbound_000058"));
                            var realTimeCapacityLocs = new List<PutawayLocValid>();

                            if (sortLocs.Count() > 0)
                            {
                                // Strategy options and the mutex are set per group with the
                                // current candidates and the run's tasks before any validation.
                                putawayStrategy.SetOptions(new PtStrategyOptions() { Rule = rule_, LocIds = sortLocs });
                                skuPutawayMutexService.InitPutawayMutex(rule_.SKU_PUTAWAY_MUTEX_ID);
                                skuPutawayMutexService.SetTemporaryPutawayTasks(PutawayTaskList);

                                var locBuckckets = new List<string>();
                                var locBuckckesDistincts = new List<string>();
                                // When the caller passes tasks generated elsewhere, validation
                                // sees a copy of the run's list plus those, so PutawayTaskList
                                // itself is not extended with them.
                                var verifyPutawayTasks = PutawayTaskList;

                                //当策略基于已生成的上架任务不为空时，并且主动建单结果不为空
                                if (putawayTaskInfo.GeneratedTasks != null && putawayTaskInfo.GeneratedTasks.Count > 0)
                                {
                                    verifyPutawayTasks = new List<putaway_task_detail>(PutawayTaskList);
                                    verifyPutawayTasks.AddRange(putawayTaskInfo.GeneratedTasks);
                                }

                                // Candidates accumulate until the batch reaches thread size or the
                                // last location. Example: thread 4 and 10 locations give batches
                                // of 4, 4 and 2; thread 1 gives one location per batch.
                                for (int locIndex = 0; locIndex < sortLocs.Count(); locIndex++)
                                {
                                    locBuckckets.Add(sortLocs[locIndex]);
                                    locBuckckesDistincts.Add(sortLocs[locIndex]);
                                    if (locBuckckets.Count != thread && thread > locBuckckesDistincts.Count && locIndex < sortLocs.Count() - 1)
                                    {
                                        continue;
                                    }

                                    if (locBuckckesDistincts.Count > 0)
                                    {
                                        // One GetLocList call per batch refreshes the capacity
                                        // snapshots for its locations.
                                        var validModels = this.GetLocList(context, locBuckckesDistincts, putawaydetail, rule_, sku, verifyPutawayTasks);
                                        Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单[{receipt?.RECEIPT_ID}]上架明细行号[{putawaydetail?.LINE_ID}]规则行号[{rule_.LINE_ID}]货位[{String.Join(",", locBuckckesDistincts)}]获取货位信息结束"));
                                        foreach (var vadd in validModels)
                                        {
                                            if (validLocCapacity.ContainsKey(vadd.LOC))
                                            {
                                                validLocCapacity.Remove(vadd.LOC);
                                            }
                                            validLocCapacity.Add(vadd.LOC, vadd);
                                        }
                                        locBuckckesDistincts.Clear();
                                    }


                                    // Each location in the batch is validated against the quantity
                                    // still uncovered when the batch started.
                                    decimal suggestLocbakQty = detailToQty;
                                    realTimeCapacityLocs.Clear();
                                    foreach (string sortLoc in locBuckckets)
                                    {
                                        PutawayLocValid pvm = null;
                                        if (validLocCapacity.ContainsKey(sortLoc))
                                        {
                                            pvm = validLocCapacity[sortLoc];
                                        }
                                        var bvm = ThreadPutawayRuleLocValidate(sortLoc, transactionId, locStrategyValid, putawaydetail, rule_, sku, pvm, putawayTaskInfo.WH, suggestLocbakQty, skuMutexService: skuPutawayMutexService, generatetaskList: PutawayTaskList);
                                        dicLogBusinessList[transactionId].Add(bvm.LOG);
                                        // A location is usable when validation returns STATUS "Y"
                                        // and the strategy accepts it.
                                        if (bvm.STATUS == StringEx.CONST_YES && putawayStrategy.IsVaildLoc(sortLoc))
                                        {
                                            realTimeCapacityLocs.Add(bvm);
                                            // A zero LOC_MAX_QTY is not capped in the allocation
                                            // below, so this location alone can take the whole
                                            // quantity and the scan stops.
                                            if (bvm.LOC_MAX_QTY == decimal.Zero)
                                            {
                                                break;
                                            }
                                            // Free room is max minus current quantity; full
                                            // locations are dropped. Example: max 100 holding 70
                                            // gives 30; with 50 to place, 20 is still uncovered
                                            // and the scan goes on.
                                            var loccapacity = CommonMethod.GetDecValue(bvm.LOC_MAX_QTY) - CommonMethod.GetDecValue(bvm.LOC_QTY);

                                            if (loccapacity <= decimal.Zero)
                                            {
                                                realTimeCapacityLocs.Remove(bvm);
                                                continue;
                                            }

                                            // Single-location mode stops at the first location
                                            // with room.
                                            if (putawayTaskInfo.IsOnlyOneLoc)
                                            {
                                                break;
                                            }

                                            detailToQty -= loccapacity;
                                            if (detailToQty <= decimal.Zero)
                                            {
                                                break;
                                            }
                                        }
                                        else if (strategyLocValidLoctions.ContainsKey(locGroupKey))
                                        {
                                            // Rejected locations join the group's rejection list
                                            // without duplicates, which prunes cached candidate
                                            // lists and feeds later location lookups.
                                            strategyLocValidLoctions.TryGetValue(locGroupKey, out waitingModifyLocGroupKeys);
                                            waitingModifyLocGroupKeys.Add(bvm.LOC);
                                            strategyLocValidLoctions[locGroupKey] = waitingModifyLocGroupKeys.Distinct().ToList();
                                        }
                                        else
                                        {
                                            waitingModifyLocGroupKeys = waitingModifyLocGroupKeys == null ? new List<string>() : waitingModifyLocGroupKeys;
                                            waitingModifyLocGroupKeys.Add(bvm.LOC);
                                            strategyLocValidLoctions.Add(locGroupKey, waitingModifyLocGroupKeys);
                                        }
                                    }
                                    // Providers accumulate once per batch, not per accepted
                                    // location.
                                    putawayProviders.AddRange(putawayStrategy.Providers);
                                    locBuckckets.Clear();

                                    Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单[{receipt?.RECEIPT_ID}]上架明细行号[{putawaydetail?.LINE_ID}]规则行号[{rule_.LINE_ID}]货位验证结束"));

                                    // Lines that receive tasks: in combined mode the original
                                    // lines with open quantity, otherwise the current line; tasks
                                    // are cut per original line so each keeps its own IDs, lot and
                                    // LPN.
                                    var skus1 = putawayTaskInfo.IsSkuCombine ? PutawayDetailList_bak.Where(n => n.RECEIVED_QTY > n.PUTAWAY_QTY).ToList() : new List<putaway_detail>() { putawaydetail };
                                    var detailIndex = 0;
                                    var currentPutawaydetail = skus1[detailIndex++];
                                    for (int capacityIndex = 0; capacityIndex < realTimeCapacityLocs.Count(); capacityIndex++)
                                    {
                                        var suggestLocbak = realTimeCapacityLocs[capacityIndex];
                                        dicLogBusinessList[transactionId].Add(string.Format(C.R("Inbound_000059"), suggestLocbak.LOC));
                                        var suggestLocbakQty1 = default(decimal);
                                        suggestLocbakQty1 = toQty;
                                        // Task quantity is the lowest of toQty, the current
                                        // original line's open quantity and, when positive, the
                                        // location's free room. Example: toQty 50, line open 30,
                                        // room 40 gives 30.
                                        var remainQty = (currentPutawaydetail.RECEIVED_QTY ?? 0) - (currentPutawaydetail.PUTAWAY_QTY ?? 0);
                                        if (suggestLocbakQty1 > remainQty)
                                        {
                                            suggestLocbakQty1 = remainQty;
                                        }


                                        var cLocMax = suggestLocbak.LOC_MAX_QTY;
                                        var cLocQty = cLocMax - suggestLocbak.LOC_QTY;

                                        dicLogBusinessList[transactionId].Add(C.R("Inbound_000060") + suggestLocbakQty1.ToString() + C.R("Inbound_000061") + (cLocMax > decimal.Zero ? cLocQty.ToString() : C.R("Inbound_000062")));
                                        if ((cLocQty > decimal.Zero) && (cLocQty < suggestLocbakQty1))
                                        {
                                            suggestLocbakQty1 = cLocQty;
                                        }

                                        // The location's quantity is raised so a location reused
                                        // in the next pass shows the room already taken.
                                        suggestLocbak.LOC_QTY += suggestLocbakQty1;

                                        var ptTaskSaveModel = new putaway_task_detail();
                                        ptTaskSaveModel.RECEIPT_LINE_ID = currentPutawaydetail.RECEIPT_LINE_ID;
                                        ptTaskSaveModel.PT_LINE_ID = currentPutawaydetail.LINE_ID;
                                        ptTaskSaveModel.WH_ID = receipt.WH_ID;
                                        ptTaskSaveModel.LOC = suggestLocbak.LOC;
                                        ptTaskSaveModel.SUGGEST_LOC = suggestLocbak.LOC;
                                        ptTaskSaveModel.PUTAWAY_QTY = suggestLocbakQty1;
                                        ptTaskSaveModel.LOT = currentPutawaydetail.LOT;
                                        ptTaskSaveModel.KEY_LOT = currentPutawaydetail.KEY_LOT;
                                        ptTaskSaveModel.LPN_ID = currentPutawaydetail.LPN_ID;
                                        ptTaskSaveModel.CASE_ID = currentPutawaydetail.CASE_ID;
                                        ptTaskSaveModel.OWNER_ID = currentPutawaydetail.OWNER_ID;
                                        ptTaskSaveModel.SKU_OWNER_ID = currentPutawaydetail.SKU_OWNER_ID;
                                        ptTaskSaveModel.SKU_ID = currentPutawaydetail.SKU_ID;
                                        ptTaskSaveModel.TO_LPN_ID = putawayTaskInfo.ToLpnId;
                                        ptTaskSaveModel.PUTAWAY_RULE_ID = rule_.PUTAWAY_RULE_ID;
                                        ptTaskSaveModel.PUTAWAY_RULE_LINE_ID = rule_.LINE_ID;
                                        if (putawayTaskInfo.IsAssigned)
                                        {
                                            ptTaskSaveModel.IS_ASSIGN = StringEx.CONST_YES;
                                            ptTaskSaveModel.ASSIGN_BY = user.UserID;
                                            ptTaskSaveModel.ASSIGN_DATE = DateTime.Now;
                                        }
                                        // The device-task flag is set only when the rule line asks
                                        // for it.
                                        if (rule_.IS_GENERATE_DEVICE_TASK == StringEx.CONST_YES)
                                        {
                                            ptTaskSaveModel.IS_CREATE_DEVICE_TASK = StringEx.CONST_YES;
                                        }

                                        models.Add(ptTaskSaveModel);
                                        PutawayTaskList.Add(ptTaskSaveModel);

                                        //累加在途数量
                                        currentPutawaydetail.PUTAWAY_QTY = currentPutawaydetail.PUTAWAY_QTY + suggestLocbakQty1;
                                        // The line's PUTAWAY_QTY has just grown by the task
                                        // quantity; reaching RECEIVED_QTY moves allocation to the
                                        // next original line below.
                                        currentPutawaydetail.TRANSACTION_ID = transactionId;
                                        if (putawayTaskInfo.IsGenerateTask)
                                        {
                                            sku_loc skulocmodel = new sku_loc();

                                            skulocmodel.OWNER_ID = currentPutawaydetail.OWNER_ID;
                                            skulocmodel.SKU_ID = currentPutawaydetail.SKU_ID;
                                            skulocmodel.LAST_PT_LOC = suggestLocbak.LOC;

                                            new ScopedTask(() =>
                                            {
                                                UpdataSkuLoc(skulocmodel, user, userssid, putawayTaskInfo.WH);
                                            }).Start();

                                            putaway_strategy putaway_Strategy = CacheMethod.GetPutawayStrategy(rule_.PUTAWAY_STRATEGY_ID, context);
                                            // For strategies with CustomizedProc logic, each
                                            // generated task is also handed to the customized
                                            // procedure.
                                            if (putaway_Strategy != null && putaway_Strategy.PROCESS_LOGIC_SC == "CustomizedProc")
                                            {
                                                CustomizedProcLocCollect customizedProcLocCollect = new CustomizedProcLocCollect(context);
                                                CustomizedProcOptions customizedProcOptions = new CustomizedProcOptions();
                                                customizedProcOptions.PutawayTaskDetail = ptTaskSaveModel;
                                                customizedProcOptions.PutawayStrategy = putaway_Strategy;
                                                customizedProcLocCollect.SetCustomizedProcOptions(customizedProcOptions);
                                                customizedProcLocCollect.ProcessByCustomizedProc();
                                            }
                                        }

                                        // Part-commit writes each task at once through
                                        // ExecutePutawayTask, using a mapped copy of the line that
                                        // carries only this task; the final batch write is then
                                        // skipped.
                                        if (putawayTaskInfo.IsGenerateTask && putawayTaskInfo.IsPartCommit)
                                        {
                                            PutawayDetailEditDTO putawayDetail = new PutawayDetailEditDTO();
                                            currentPutawaydetail.MapTo(putawayDetail);
                                            putaway_detail pdSaveModel = new putaway_detail();
                                            putawayDetail.MapTo(pdSaveModel);
                                            pdSaveModel.putaway_task_detail = new List<putaway_task_detail>() { ptTaskSaveModel };

                                            this.ExecutePutawayTask(putawayTaskInfo.Receipt_Id, new List<putaway_detail> { pdSaveModel }, user.UserID, putawayTaskInfo.WH);
                                        }

                                        dicLogBusinessList[transactionId].Add(string.Format(C.R("Inbound_000063"), putawaydetail.SKU_ID,
                                        suggestLocbak.LOC, suggestLocbakQty1));

                                        // Preview mode (no generation, LocCount set): the quantity
                                        // bump is undone and tasks are produced until LocCount
                                        // suggestions exist. Example: LocCount 3 goes through up
                                        // to three locations.
                                        if (!putawayTaskInfo.IsGenerateTask && putawayTaskInfo.LocCount > 0)
                                        {
                                            //如果指定货位数量不足为首选库位时，并且在途数>0 的情况下
                                            if (currentPutawaydetail.PUTAWAY_QTY > decimal.Zero)
                                            {
                                                currentPutawaydetail.PUTAWAY_QTY = currentPutawaydetail.PUTAWAY_QTY - suggestLocbakQty1;
                                            }
                                            if (models.Count < putawayTaskInfo.LocCount)
                                            {
                                                continue;
                                            }

                                            break;
                                        }
                                        else
                                        {
                                            // toQty drops; once the current original line is full
                                            // the next one takes over, and when none remain all
                                            // loops for this rule line stop.
                                            toQty -= suggestLocbakQty1;
                                            if (currentPutawaydetail.PUTAWAY_QTY == currentPutawaydetail.RECEIVED_QTY)
                                            {
                                                if (detailIndex == skus1.Count)
                                                {
                                                    isFilter = true;
                                                    break;
                                                }
                                                currentPutawaydetail = skus1[detailIndex++];
                                            }

                                            if (toQty > decimal.Zero)
                                            {
                                                // Single-location mode reuses the same location for
                                                // the next original line by stepping capacityIndex
                                                // back, unless a positive max is now reached, which
                                                // also ends the rule loop. Example: lines open 30
                                                // and 20, room 100, toQty 50: tasks of 30 then 20 on
                                                // one location.
                                                if (putawayTaskInfo.IsOnlyOneLoc)
                                                {
                                                    if (suggestLocbak.LOC_MAX_QTY > decimal.Zero && suggestLocbak.LOC_MAX_QTY == suggestLocbak.LOC_QTY)
                                                    {
                                                        isFilter = true;
                                                        isBreak = false;
                                                        break;
                                                    }
                                                    capacityIndex--;
                                                }
                                            }
                                            else
                                            {

                                                // Quantity fully covered ends batch and group
                                                // processing; the rule loop then stops at its toQty
                                                // check.
                                                isFilter = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (isFilter)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (isFilter)
                            {
                                break;
                            }
                        }

                        // A rule line that leaves the detail line without tasks is remembered in
                        // condition, so later lines of this SKU skip it.
                        if (models.Count == 0)
                        {
                            if (!condition.Contains(key))
                            {
                                condition.Add(key);
                            }
                            dicLogBusinessList[transactionId].Add(C.R("Inbound_000064"));
                        }
                    }
                    else
                    {
                        dicLogBusinessList[transactionId].Add(C.R("Inbound_000065"));
                    }
                }
                endWatch = DateTime.Now - watch;
                Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单[{receipt?.RECEIPT_ID}]循环上架规则明细结束，耗时:{endWatch.TotalMilliseconds}ms"));

                // No task for the line gives a PT000001 failure row carrying the line's own
                // RECEIPT_ID.
                if (models.Count == 0)
                {
                    var putawayErrorReason = C.R("Inbound_000066");

                    lstReturn.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = putawaydetail.RECEIPT_ID,
                        DATA_LINE_ID = $"{putawaydetail.LINE_ID}",
                        IS_OK = StringEx.CONST_NO,
                        ERROR_MSG = putawayErrorReason,
                        ERROR_MSG_CODE = "PT000001"
                    });

                    if (!transPutawayDetails.ContainsKey(transactionId))
                    {
                        transPutawayDetails.Add(transactionId, putawaydetail);
                    }
                }
                else
                {
                    var suggestModel = models.FirstOrDefault();
                    if (suggestModel != null)
                    {
                        //将单据存起来
                        if (putawayTaskInfo.PutawayTaskList != null)
                        {
                            // When the caller collects tasks, each gets the receipt ID and, where
                            // still zero, the line's receipt and putaway line IDs; the success row
                            // names the first task's location.
                            foreach (var dm in models)
                            {
                                dm.RECEIPT_ID = putawaydetail.RECEIPT_ID;
                                if (dm.RECEIPT_LINE_ID == 0)
                                {
                                    dm.RECEIPT_LINE_ID = putawaydetail.RECEIPT_LINE_ID;
                                }
                                if (dm.PT_LINE_ID == 0)
                                {
                                    dm.PT_LINE_ID = putawaydetail.LINE_ID;
                                }
                            }
                            putawayTaskInfo.PutawayTaskList.AddRange(models);
                        }

                        lstReturn.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = putawayTaskInfo.Receipt_Id,
                            DATA_LINE_ID = $"{putawaydetail.LINE_ID}",
                            IS_OK = StringEx.CONST_YES,
                            OTHER_INFO = suggestModel.LOC,
                            ERROR_MSG = ""
                        });
                    }

                    if (putawayTaskInfo.IsGenerateTask)
                    {
                        // In combined mode tasks are grouped by PT_LINE_ID and attached to their
                        // original lines for writing.
                        if (putawayTaskInfo.IsSkuCombine) //当sku汇总的时候，更新汇总货品相关的任务
                        {
                            foreach (var g in models.GroupBy(n => n.PT_LINE_ID))
                            {
                                var model = PutawayDetailList_bak.First(n => n.LINE_ID == g.Key);
                                var list = g.ToList();
                                model.putaway_task_detail = list;
                                if (list.Count != model.putaway_task_detail.Count)
                                {
                                    List<putaway_task_detail> list2 = model.putaway_task_detail.Where(n => n.PT_STATUS_SC.IsIn(new int[] { PutawayStatus.Complete, PutawayStatus.Closed })).ToList();
                                    model.putaway_task_detail.RemoveAll(list2);
                                }
                                returnModifyPutawayDetailList.Add(model);
                            }
                        }
                        else
                        {
                            putawaydetail.putaway_task_detail = models;
                            returnModifyPutawayDetailList.Add(putawaydetail);
                        }
                    }
                }
                endWatch = DateTime.Now - watch;
                Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单ID[{receipt?.RECEIPT_ID}],上架明细行号[{putawaydetail?.LINE_ID}]循环上架结束,耗时:{endWatch.TotalMilliseconds}ms"));
            }
            endWatch = DateTime.Now - watch;
            Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单ID[{receipt?.RECEIPT_ID}]循环上架结束,耗时:{endWatch.TotalMilliseconds}ms"));

            // Single write of all lines with their tasks, unless part-commit already wrote them;
            // the original lines are sent in combined mode.
            if (putawayTaskInfo.IsGenerateTask && returnModifyPutawayDetailList.Count > 0 && !putawayTaskInfo.IsPartCommit)
            {
                try
                {
                    this.ExecutePutawayTask(putawayTaskInfo.Receipt_Id, PutawayDetailList_bak == null ? putawayTaskInfo.PutawayDetailList : PutawayDetailList_bak, user.UserID, putawayTaskInfo.WH, putawayProviders);
                    lstReturn.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = putawayTaskInfo.Receipt_Id,
                        DATA_LINE_ID = "",
                        IS_OK = StringEx.CONST_YES,
                        ERROR_MSG = ""
                    });
                    // With IsUnitOfWorkWrap the task collections are detached from the written
                    // lines after a successful write.
                    if (putawayTaskInfo.IsUnitOfWorkWrap)
                    {
                        foreach (var item in returnModifyPutawayDetailList)
                        {
                            item.putaway_task_detail = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // With removeYFlagWhenError the earlier rows are cleared, so the write failure
                    // is the only row returned.
                    if (removeYFlagWhenError)
                        lstReturn.Clear();
                    lstReturn.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = putawayTaskInfo.Receipt_Id,
                        DATA_LINE_ID = "",
                        IS_OK = StringEx.CONST_NO,
                        ERROR_MSG = ex.Message
                    });
                }
            }
            endWatch = DateTime.Now - watch;
            Quantum.FrameWorkCore.Log.LogEx.LogInfo(C.R($"GeneratePutawayTask,入库单ID[{receipt?.RECEIPT_ID}]写任务结束,耗时:{endWatch.TotalMilliseconds}ms"));

            //执行上架明细表的转移
            if (putawayTaskInfo.GenerateType == "putaway_task_detail")
            {
                // Transaction IDs are written in a background task; the method returns without
                // waiting for it.
                MultiTaskFactory.RunTask(() =>
                {
                    UpdatePutawayDetailTransactionIDs(transPutawayDetails, user, userssid, putawayTaskInfo.WH);
                });
            }
            // Business log lines collected per transaction are also written in the background.
            MultiTaskFactory.RunTask(() => { CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID()); });
            endWatch = DateTime.Now - watch;
            LogEx.LogInfo(C.R($"GeneratePutawayTask,写日志,耗时:{endWatch.TotalMilliseconds}ms"));
            return lstReturn;
        }
    }
}
