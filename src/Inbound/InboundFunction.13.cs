/*
 * Assigns storage locations for a batch of putaway details and returns one result per detail that
 * received at least one location. For each detail it picks a putaway rule (the caller's, else the
 * sku's, else the owner's), walks the rule's active lines in sequence order, filters them by
 * order, receiving, sku and move conditions, then asks a location-group strategy for candidate
 * locations and validates them in batches until the received quantity is covered. Rules, rule
 * lines, conditions, candidate lists and rejected locations are cached in dictionaries for the
 * whole call, so later details reuse earlier lookups. Every planned task is kept in one shared
 * list that later lookups and validations receive, and the log lines gathered per detail are
 * written in a background task at the end.
 */
using Autofac;
using AutoMapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.IoC;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.NORVIVEX;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.WELVOTIX;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.PutawayLocGroup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    ///
    /// </summary>
    public partial class InboundFunction : BaseService
    {
        #region 上架
        /// <summary>
        /// 生成上架货位
        /// </summary> 
        /// <returns></returns>
        public List<SyncResult> GeneratePutawayLoc(IWmsWorkContext unity, List<putaway_detail> putawayList, string putawayType, string tolocusage, WHConfigQueryDTO wh = null,
            DimensionDTO assignPutInDimension = null, string putawayRuleId = null, inv_move_detail invMoveDetail = null)
        {
            // One entry per putaway detail that got at least one task; details with no location
            // never appear here.
            var attrRes = new List<SyncResult>();

            // Captured once up front so the background sku_loc updates started inside the loop all
            // get the same user and session.
            var user = UserContext.GetLoginUser();

            var userssid = UserContext.GetUserSessionID();

            // Every repository is resolved from the same work context, so they share its data
            // context and unit of work.
            var putawayruledetailContext = unity.Resolve<CrudRepository<putaway_rule_detail>>();
            var sku_locrep = unity.Resolve<CrudRepository<sku_loc>>();
            var ownerService = unity.Resolve<CrudRepository<owner>>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var cacheownerinfo = unity.Resolve<CacheOwnerInfo>();

            // Change detection is switched off on the shared data context for everything that
            // follows; nothing in this method turns it back on.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            //性能优化20180612：同一批次的RuleId,Skus,Orders需要进行缓存
            var putawayDetailContextDic = new Dictionary<string, List<putaway_rule_detail>>();
            //缓存整个作业的RuleOrder,PutawayLoc 20200817
            var loc_PutawayDic = new Dictionary<string, string>();
            // Reassigned for each rule line: it ends up holding that line's order-filter
            // conditions, either newly built or taken from loc_OrderDic.
            var loc_PutawayOrderDic = new Dictionary<string, string>();
            // Holds two entries per rulekey: rulekey+"ORDER" for the order-filter conditions and
            // rulekey+"LOC" for the location rule dictionary.
            var loc_OrderDic = new Dictionary<string, Dictionary<string, string>>();
            // Locations that failed validation, keyed by group identity; under a plain rulekey it
            // also holds whole-zone exclusions when a rule has IS_NULL_ZONE.
            var loc_NoPassDic = new Dictionary<string, List<string>>() { };
            //缓存整个作业的PutawayRuleCondition
            var rulecondtion_dic = new Dictionary<string, string>();
            //缓存整个作业下所使用到的putaway_rule
            var ruleprocessdic = new Dictionary<string, putaway_rule>();
            //20200817缓存查询不到操作的货位
            var skuNoAssingedLocList = new List<string>();
            // Log lines per detail, keyed by transaction id; it is handed to the background
            // logging call after the loop.
            var dicLogBusinessList = new Dictionary<string, List<string>>();

            //20200903
            var ptnoassignmentlogs = new List<string>();

            //20200824优化调整组的状态
            var grp = new Dictionary<string, List<string>>();

            // Location data already fetched by GetLocList, keyed by location code; it outlives
            // each detail, so later details skip re-fetching a location unless a fresh candidate
            // search ran.
            var AssigjInfo = new Dictionary<string, PutawayLocValid>() { };

            // Every task planned so far in this call; it is passed to GetLocList and the validator
            // so later details can take into account the quantities already placed.
            var putawayTaskDetailAllModelList = new List<putaway_task_detail>();

            // Sets the batch size for location lookups: a single location per batch when there are
            // fewer than 10 details, otherwise the warehouse's configured count.
            var threadCount = putawayList.Count < 10 ? 1 : CacheMethod.GetWhThreadCount();

            // The sku lookup below uses only the first detail's SKU_OWNER_ID, so skuList holds
            // only that owner's skus, read without tracking.
            var skuALl = putawayList.Select(q => q.SKU_ID).ToList();

            //20200817优化数据读取方式
            var ownerid = putawayList.FirstOrDefault().SKU_OWNER_ID;

            //完善要写到此处 2019/03/22=>内存中对象，禁止修改（快照）
            var skuList = unitOfWork.DataContext.skus.Where(d => d.OWNER_ID == ownerid && skuALl.Contains(d.SKU_ID))
                .Include(x => x.sku_rule).AsNoTracking().ToList();
            // The caller's rule id is kept so that each detail starts from it again; otherwise a
            // rule found through one detail's sku or owner would carry over to the next detail.
            var callerPutawayRuleId = putawayRuleId;
            foreach (var putawaydetail in putawayList)
            {
                putawayRuleId = callerPutawayRuleId;
                var putawayTaskDetailModelList = new List<putaway_task_detail>();

                // The transaction id combines a logging transaction id with the detail's LINE_ID;
                // it keys this detail's log list and is stamped on the detail once it gets a task.
                var uuid = LogEx.GetTransactionId();

                var transactionid = $"{uuid}-{putawaydetail.LINE_ID}";

                // Dictionary.Add throws if a key repeats, so two details with the same LINE_ID
                // would fail here when LogEx returns the same id for both.
                dicLogBusinessList.Add(transactionid, new List<string>());

                //20200829 记录上架的sku信息
                dicLogBusinessList[transactionid].Add(C.R("Inbound_000070") + putawaydetail.SKU_ID);

                // Found by SKU_ID only among the preloaded skus of the first detail's owner.
                var sku = skuList.Find(q => q.SKU_ID.Equals(putawaydetail.SKU_ID));
                putaway_rule ruleModel = null;
                // Filled only for replenishment putaway, where the detail's PUTAWAY_QTY becomes
                // RECEIVED_QTY; for other types it stays empty and its quantity goes to
                // GetPutawayLocByStrategy unset.
                receipt_detail_history receiptposthisModel = new receipt_detail_history();
                #region 上架规则
                //补货上架
                if (putawayType == PutawayType.RepPutaway)
                {
                    //如果没有指定上架规则（调用方没有指定） 20200407
                    if (string.IsNullOrEmpty(putawayRuleId))
                    {
                        // Fallback order when the caller gave no rule: the sku rule's
                        // replenishment rule first, then the owner's.
                        putawayRuleId = sku.sku_rule != null ? sku.sku_rule.REP_PUTAWAY_RULE_ID : "";
                        if (string.IsNullOrEmpty(putawayRuleId))
                        {
                            var own = ownerService.GetByID(ownerid);
                            putawayRuleId = own != null ? own.REP_PUTAWAY_RULE_ID : "";
                        }
                    }

                    // RECEIPT_ID goes into both GUID and RECEIPT_ID of this in-memory history
                    // record, which only feeds the location search.
                    receiptposthisModel.GUID = putawaydetail.RECEIPT_ID;
                    receiptposthisModel.RECEIPT_ID = putawaydetail.RECEIPT_ID;
                    receiptposthisModel.RECEIVED_QTY = putawaydetail.PUTAWAY_QTY;
                }
                // These two are set only for move putaway with a RECEIPT_ID and are what
                // PutawayRuleMoveValidate checks a rule line against.
                inv_move ChangeFormMainModel = null;
                inv_move_detail ChangeFormDetailModel = null;
                if (putawayType == PutawayType.MovePutaway)
                {
                    if (string.IsNullOrEmpty(putawayRuleId))
                    {
                        putawayRuleId = sku.sku_rule != null ? sku.sku_rule.MOVE_PUTAWAY_RULE_ID : "";

                        if (string.IsNullOrEmpty(putawayRuleId))
                        {
                            var own = ownerService.GetByID(ownerid);
                            putawayRuleId = own != null ? own.MOVE_PUTAWAY_RULE_ID : "";
                        }
                    }

                    if (!string.IsNullOrEmpty(putawaydetail.RECEIPT_ID))
                    {
                        // For a move, the detail's RECEIPT_ID holds the inventory move's MOVE_ID.
                        ChangeFormMainModel = crudRepository.Get<inv_move>(p => p.MOVE_ID == putawaydetail.RECEIPT_ID);

                        ChangeFormDetailModel = new inv_move_detail
                        {
                            SKU_PROPERTY = putawaydetail.SKU_PROPERTY,
                            PACK_ID = putawaydetail.PACK_ID
                        };
                    }
                }

                //性能优化20180612
                if (!string.IsNullOrEmpty(putawayRuleId))
                {
                    // Rules are loaded once per id for the whole call; a lookup that returns null
                    // is not cached and is retried for the next detail.
                    if (ruleprocessdic.ContainsKey(putawayRuleId)) { ruleprocessdic.TryGetValue(putawayRuleId, out ruleModel); }
                    else
                    {
                        ruleModel = CacheMethod.GetPutawayRule(putawayRuleId, unity);

                        if (ruleModel != null)
                        {
                            ruleprocessdic.Add(putawayRuleId, ruleModel);
                        }
                    }
                }

                // A missing rule or one marked inactive ("N") leaves the detail without tasks and
                // without a result entry; only a log line records it.
                if (ruleModel == null || ruleModel.IS_ACTIVE.Equals("N"))
                {
                    dicLogBusinessList[transactionid].Add(string.Format($"{putawayType}" + C.R("Inbound_000048"), sku.SKU_ID));
                    continue;
                }

                List<putaway_rule_detail> putawayruledetailList = null;

                //性能优化20180612
                if (putawayDetailContextDic.ContainsKey(putawayRuleId)) { putawayDetailContextDic.TryGetValue(putawayRuleId, out putawayruledetailList); }
                else
                {
                    //第一次新增加一批上架货位, 必须无条件的看是否有系统级的特殊库区上架
                    putawayruledetailList = putawayruledetailContext.GetByQuery(d => d.PUTAWAY_RULE_ID.Equals(putawayRuleId) && d.IS_ACTIVE == "Y");

                    // Only active rule lines are loaded, and each line without sku filters gets
                    // them loaded here before the list is sorted by SEQ_NO and cached per rule id.
                    if (putawayruledetailList != null)
                    {
                        foreach (var item in putawayruledetailList)
                        {
                            if (item.putaway_rule_sku_filter == null)
                            {
                                item.putaway_rule_sku_filter = crudRepository.GetByQuery<putaway_rule_sku_filter>(q => q.PUTAWAY_RULE_ID == item.PUTAWAY_RULE_ID && q.LINE_ID == item.LINE_ID);
                            }
                        }
                        //上架规则
                        putawayruledetailList = putawayruledetailList.OrderBy(s => s.SEQ_NO).ToList();

                        putawayDetailContextDic.Add(putawayRuleId, putawayruledetailList);
                    }
                }

                // Records putaway type, rule id and number of rule lines for this detail.
                dicLogBusinessList[transactionid].Add(string.Format(C.R("Inbound_000071"), putawayType, putawayRuleId, putawayruledetailList.Count.ToString()));

                // Rule lines are tried in SEQ_NO order; the first line whose locations cover the
                // whole remaining quantity ends the search for this detail.
                foreach (var item in putawayruledetailList)
                {
                    // rulekey is the concatenated rule id, line id and sku, so cached conditions
                    // and candidates are shared only by details of the same sku under the same
                    // rule line.
                    string rulekey = item.PUTAWAY_RULE_ID + item.LINE_ID + putawaydetail.SKU_ID;
                    loc_PutawayOrderDic = new Dictionary<string, string>();

                    // Nothing in this method adds to skuNoAssingedLocList, so this skip depends
                    // only on its starting contents.
                    if (skuNoAssingedLocList.Contains(rulekey))
                        continue;

                    var locCondition = string.Empty;
                    var dataIsEnough = false;

                    // A line with a FROM_LOC applies only to details whose current LOC equals it;
                    // a line without one applies to all.
                    if (string.IsNullOrEmpty(item.FROM_LOC) || (!string.IsNullOrEmpty(item.FROM_LOC) && item.FROM_LOC.Equals(putawaydetail.LOC)))
                    {
                        dicLogBusinessList[transactionid].Add(string.Format(C.R("Inbound_000072"), item.PUTAWAY_RULE_ID, item.LINE_ID, item.PUTAWAY_STRATEGY_ID));

                        BuildPutawayStrategySortLog(item.PUTAWAY_STRATEGY_ID, transactionid, crudRepository, ref dicLogBusinessList);

                        // The order-filter dictionary holds only the line's non-empty fields among
                        // ORDER_TYPE_SC, PACK_ID, LOT_TEMPLATE_ID, SKU_PROPERTY, SKU_ABC and
                        // MOVE_TYPE_SC, and is built once per rulekey.
                        if (loc_OrderDic.ContainsKey(rulekey + "ORDER")) { loc_OrderDic.TryGetValue(rulekey + "ORDER", out loc_PutawayOrderDic); }
                        else
                        {
                            if (!string.IsNullOrEmpty(item.ORDER_TYPE_SC))
                            {
                                loc_PutawayOrderDic.Add("ORDER_TYPE_SC", item.ORDER_TYPE_SC);
                            }
                            if (!string.IsNullOrEmpty(item.PACK_ID))
                            {
                                loc_PutawayOrderDic.Add("PACK_ID", item.PACK_ID);
                            }
                            if (!string.IsNullOrEmpty(item.LOT_TEMPLATE_ID))
                            {
                                loc_PutawayOrderDic.Add("LOT_TEMPLATE_ID", item.LOT_TEMPLATE_ID);
                            }
                            if (!string.IsNullOrEmpty(item.SKU_PROPERTY))
                            {
                                loc_PutawayOrderDic.Add("SKU_PROPERTY", item.SKU_PROPERTY);
                            }
                            if (!string.IsNullOrEmpty(item.SKU_ABC))
                            {
                                loc_PutawayOrderDic.Add("SKU_ABC", item.SKU_ABC);
                            }
                            if (!string.IsNullOrEmpty(item.MOVE_TYPE_SC))
                            {
                                loc_PutawayOrderDic.Add("MOVE_TYPE_SC", item.MOVE_TYPE_SC);
                            }
                            loc_OrderDic.Add(rulekey + "ORDER", loc_PutawayOrderDic);
                        }
                        // Validation runs only when the line has at least one order condition or
                        // order, receiving or sku filter; a line with none accepts every detail.
                        if (loc_PutawayOrderDic.Count > 0 || item.putaway_rule_order_filter.Count > 0
                            || item.putaway_rule_receiving_filter.Count > 0 || item.putaway_rule_sku_filter.Count > 0)
                        {
                            dicLogBusinessList[transactionid].Add("开始上架规则订单信息验证：");

                            if (putawayType == PutawayType.MovePutaway)
                            {
                                var ps = crudRepository.GetByID<putaway_strategy>(item.PUTAWAY_STRATEGY_ID);
                                // A true result means the move does not match this rule line, so
                                // the line is skipped and the next one is tried.
                                if (PutawayRuleMoveValidate(transactionid, dicLogBusinessList, loc_PutawayOrderDic, ChangeFormMainModel, ChangeFormDetailModel, item, sku, cacheownerinfo, ps))
                                    continue;
                            }
                            else
                            {
                                // Same check for non-move putaway, against the putaway detail
                                // instead of the move records.
                                if (PutawayRuleReceiptValidate(transactionid, dicLogBusinessList, loc_PutawayOrderDic, null, putawaydetail, item, null, sku, cacheownerinfo))
                                    continue;
                            }
                        }
                        #endregion

                        // The location-group strategy is resolved by the line's LOC_GROUP_MODE,
                        // with the General mode used when that is empty.
                        var putawayStrategy = unity.Resolve<IPutawayLocGroup>(string.IsNullOrEmpty(item.LOC_GROUP_MODE) ? (LocGroupMode.General).ToString() : item.LOC_GROUP_MODE);

                        // Options must be set before Init, and Init before the strategy is
                        // enumerated into groups.
                        putawayStrategy.SetPTOptions(new PutawayOptions() { PutawayType = PtType.PutawayMode.ToString(), Rule = item });

                        putawayStrategy.Init();

                        foreach (PutawayLocGroupProvider group in putawayStrategy)
                        {
                            var RuleConditionGroup = group.RuleCondition;
                            // Adding the group's identifier to rulekey keeps candidate caches and
                            // rejected locations separate per group of the same line.
                            var groupIdentify = rulekey + group.GroupIdentify;//分组标记
                            var isNewRule = false;
                            List<string> locList;

                            #region 无条件的搜寻准入的符合条件的货位
                            // A group not yet cached gets a fresh candidate search; a cached group
                            // reuses its list after removing locations that have since failed
                            // validation.
                            if (!grp.ContainsKey(groupIdentify))
                            {
                                if (loc_OrderDic.ContainsKey(rulekey + "LOC")) { loc_OrderDic.TryGetValue(rulekey + "LOC", out loc_PutawayDic); }
                                else
                                {
                                    loc_PutawayDic = GetLocRuleDic(item);
                                    loc_OrderDic.Add(rulekey + "LOC", loc_PutawayDic);
                                }
                                if (rulecondtion_dic.ContainsKey(rulekey)) { rulecondtion_dic.TryGetValue(rulekey, out locCondition); }
                                else
                                {
                                    locCondition = GetPutawayRuleCondition(item, null, null, null);
                                    rulecondtion_dic.Add(rulekey, locCondition);
                                }

                                // TryGetValue leaves ptnoassignmentlogs null when this group has
                                // no rejected locations yet.
                                loc_NoPassDic.TryGetValue(groupIdentify, out ptnoassignmentlogs);

                                var isParentZoneLvail = false;

                                // The search uses the line's cached condition merged with the
                                // group's own condition.
                                locList = GetPutawayLocByStrategy(unity, item, sku, receiptposthisModel, putawaydetail, ptnoassignmentlogs,
                                    MergeRuleCondition(locCondition, RuleConditionGroup), out isParentZoneLvail, CommonMethod.GetDecValue(receiptposthisModel.RECEIVED_QTY), null, invMoveDetail);

                                dicLogBusinessList[transactionid].Add(C.R("Inbound_000053") + locList.Count().ToString() + C.R("Inbound_000054"));

                                // An empty result moves on to the next group of the same rule
                                // line.
                                if (locList.Count() == 0)
                                    continue;

                                isNewRule = true;
                                // The candidate list is cached only when the search reports
                                // isParentZoneLvail; otherwise the same group is searched again
                                // for the next detail.
                                if (isParentZoneLvail)
                                {
                                    grp.Add(groupIdentify, locList);
                                }
                            }
                            else
                            {
                                grp.TryGetValue(groupIdentify, out locList);

                                loc_OrderDic.TryGetValue(rulekey + "LOC", out loc_PutawayDic);

                                loc_NoPassDic.TryGetValue(groupIdentify, out ptnoassignmentlogs);

                                // Pruning changes the cached list in place; it is then removed and
                                // added again under the same key.
                                if (ptnoassignmentlogs != null)
                                {
                                    foreach (var item1 in ptnoassignmentlogs)
                                    {
                                        if (locList.Contains(item1))
                                        {
                                            locList.Remove(item1);
                                        }
                                    }
                                    grp.Remove(groupIdentify);
                                    grp.Add(groupIdentify, locList);
                                }

                                dicLogBusinessList[transactionid].Add(C.R("Inbound_000053") + locList.Count().ToString() + C.R("Inbound_000054"));
                            }

                            #endregion

                            var predectLocList = new List<string>();

                            #region 风险点
                            // With IS_PRIOR_LAST_PTLOC the scan starts at the sku's last putaway
                            // location, then the ones after it, then the ones before it in
                            // reverse: [A,B,C,D] with last C gives [C,D,B,A]. When the last
                            // location is not among the candidates, the original order is kept.
                            if (item.IS_PRIOR_LAST_PTLOC == "Y")
                            {
                                var skuStrong = sku_locrep.GetByID(putawaydetail.SKU_OWNER_ID, putawaydetail.SKU_ID);

                                var lastPtLoc = skuStrong == null ? "" : skuStrong.LAST_PT_LOC;

                                var idx = locList.IndexOf(lastPtLoc);

                                if (idx > -1)
                                {
                                    dicLogBusinessList[transactionid].Add(C.R("Inbound_000055") + lastPtLoc + C.R("Inbound_000056 "));
                                }
                                idx = idx == -1 ? 0 : idx;

                                predectLocList.AddRange(locList.Skip(idx).ToList());
                                predectLocList.AddRange(locList.Take(idx).Reverse());
                            }
                            else
                            {
                                predectLocList.AddRange(locList);
                            }

                            dicLogBusinessList[transactionid].Add(C.R("Inbound_000057") + predectLocList.Plain(separator: ","));

                            // Quantity still to place for this detail; it shrinks as valid
                            // locations are found and only decides when to stop validating, not
                            // how much each task gets.
                            var preRemainderQty = CommonMethod.GetDecValue(putawaydetail.RECEIVED_QTY) - CommonMethod.GetDecValue(putawaydetail.PUTAWAY_QTY);

                            dicLogBusinessList[transactionid].Add(C.R("Inbound_000058"));

                            var PutawayLocList = new List<PutawayLocValid>();

                            // Candidates are processed in sections: locations needing fresh data
                            // are collected and fetched together, then every location of the
                            // section is validated.
                            if (predectLocList.Count > 0)
                            {
                                var predectLocSection = new List<string>();
                                var threadAllExecLoc = new List<string>();

                                for (int i = 0; i < predectLocList.Count; i++)
                                {
                                    predectLocSection.Add(predectLocList[i]);
                                    // At most threadCount locations are queued for fetching per
                                    // section; after a fresh search every candidate is fetched,
                                    // otherwise only those not yet in AssigjInfo.
                                    if (threadCount > threadAllExecLoc.Count)
                                    {
                                        if (isNewRule)
                                        {
                                            threadAllExecLoc.Add(predectLocList[i]);
                                        }
                                        else
                                        {
                                            if (!AssigjInfo.ContainsKey(predectLocList[i]))
                                            {
                                                threadAllExecLoc.Add(predectLocList[i]);
                                            }
                                        }
                                    }
                                    // A section is closed when it holds threadCount locations,
                                    // when the fetch queue is full, or at the last candidate; with
                                    // threadCount 1 each location is handled alone.
                                    if (predectLocSection.Count == threadCount || threadCount <= threadAllExecLoc.Count || i == predectLocList.Count - 1)
                                    {
                                        if (threadAllExecLoc.Count > 0)
                                        {
                                            // The all-task list is passed so the fetched location
                                            // data can reflect tasks already planned in this call.
                                            var locModelList = GetLocList(unity, threadAllExecLoc, putawaydetail, item, sku, putawayTaskDetailAllModelList);
                                            foreach (var locModel in locModelList)
                                            {
                                                // Fetched data replaces any earlier entry for the
                                                // same location.
                                                if (AssigjInfo.ContainsKey(locModel.LOC))
                                                {
                                                    AssigjInfo.Remove(locModel.LOC);
                                                }
                                                AssigjInfo.Add(locModel.LOC, locModel);
                                            }
                                            threadAllExecLoc.Clear();
                                        }
                                        // Only the valid locations of the current section are kept
                                        // for the assignment step below.
                                        PutawayLocList.Clear();
                                        foreach (var predictLoc in predectLocSection)
                                        {
                                            PutawayLocValid locInfo = null;
                                            if (AssigjInfo.ContainsKey(predictLoc))
                                            {
                                                locInfo = AssigjInfo[predictLoc];
                                            }
                                            // The validator receives the cached location data, or
                                            // null when none was fetched, and its LOG text is
                                            // always recorded.
                                            var resPu = ThreadPutawayRuleLocValidate(predictLoc, transactionid, loc_PutawayDic, putawaydetail, item, sku, locInfo, wh, null, assignPutInDimension, null, putawayTaskDetailAllModelList);
                                            //搜寻并记录货位
                                            dicLogBusinessList[transactionid].Add(resPu.LOG);
                                            if (resPu.STATUS == "Y")
                                            {
                                                PutawayLocList.Add(resPu);
                                                // A valid location with LOC_MAX_QTY 0 stops the
                                                // section scan; the assignment step below then puts
                                                // the whole remaining quantity there, because its
                                                // free space is not positive.
                                                if (resPu.LOC_MAX_QTY == 0)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    // Free space is subtracted from the remaining
                                                    // quantity: remainder 100 with a location holding 20
                                                    // of max 80 leaves 40, and a next location with 50
                                                    // free drops it below zero and stops the scan.
                                                    var disQyt = CommonMethod.GetDecValue(resPu.LOC_MAX_QTY) - CommonMethod.GetDecValue(resPu.LOC_QTY);
                                                    preRemainderQty -= disQyt;
                                                    if (preRemainderQty <= 0)
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                // A rejected location is recorded under this group
                                                // so that later details skip it when the cached
                                                // group list is pruned.
                                                if (loc_NoPassDic.ContainsKey(groupIdentify))
                                                {
                                                    loc_NoPassDic.TryGetValue(groupIdentify, out ptnoassignmentlogs);
                                                    ptnoassignmentlogs.Add(resPu.LOC);
                                                    loc_NoPassDic[groupIdentify] = ptnoassignmentlogs;
                                                }
                                                else
                                                {
                                                    ptnoassignmentlogs = ptnoassignmentlogs == null ? new List<string>() : ptnoassignmentlogs;
                                                    ptnoassignmentlogs.Add(resPu.LOC);
                                                    loc_NoPassDic.Add(groupIdentify, ptnoassignmentlogs);
                                                }
                                                // When the line uses IS_NULL_ZONE and the validator
                                                // returns the zone's locations, all of them are
                                                // excluded under rulekey and removed from the
                                                // candidates, and i is set to -1 so the scan
                                                // restarts at the first remaining candidate.
                                                if (loc_PutawayDic.ContainsKey("IS_NULL_ZONE") && resPu.ZONE_LOCS != null && resPu.ZONE_LOCS.Any())
                                                {
                                                    loc_NoPassDic.TryGetValue(rulekey, out ptnoassignmentlogs);
                                                    ptnoassignmentlogs = ptnoassignmentlogs ?? new List<string>();
                                                    ptnoassignmentlogs.AddRange(resPu.ZONE_LOCS);
                                                    loc_NoPassDic[rulekey] = ptnoassignmentlogs.Distinct().ToList();
                                                    predectLocList.RemoveAll(predectLocList.Where(w => loc_NoPassDic[rulekey].Contains(w)).ToList());
                                                    i = -1;
                                                }
                                            }
                                        }
                                        // The section is emptied before assignment so that the
                                        // next section starts fresh.
                                        predectLocSection.Clear();
                                        foreach (var locModel in PutawayLocList)
                                        {
                                            // When a target location usage is given, valid
                                            // locations of another usage are passed over, unless
                                            // their location record is null.
                                            if (!string.IsNullOrEmpty(tolocusage) && locModel.location != null && locModel.location.LOC_USAGE_SC != tolocusage)
                                            {
                                                continue;
                                            }

                                            dicLogBusinessList[transactionid].Add(string.Format(C.R("Inbound_000059"), locModel.LOC));

                                            // Each task takes the detail's remaining quantity,
                                            // capped by free space when the location has some:
                                            // received 100, already put 30, location max 50
                                            // holding 20 gives a task of 30.
                                            var assignQty = CommonMethod.GetDecValue(putawaydetail.RECEIVED_QTY) - CommonMethod.GetDecValue(putawaydetail.PUTAWAY_QTY);

                                            var maxqty = locModel.LOC_MAX_QTY;

                                            var tempLocQty = maxqty - locModel.LOC_QTY;

                                            dicLogBusinessList[transactionid].Add(C.R("Inbound_000060") + assignQty.ToString() + C.R("Inbound_000061") + (maxqty > 0 ? tempLocQty.ToString() : C.R("Inbound_000062")));

                                            // Free space zero or negative, as with LOC_MAX_QTY 0,
                                            // leaves the full remaining quantity on this location.
                                            if (tempLocQty > 0 && tempLocQty < assignQty)
                                            {
                                                assignQty = tempLocQty;
                                            }

                                            // The assigned quantity is added to this result's
                                            // LOC_QTY.
                                            locModel.LOC_QTY += assignQty;

                                            // Lot, LPN, case, owner and sku come from the putaway
                                            // detail; only the location and quantity differ
                                            // between its tasks.
                                            var putawaytaskdetailModel = new putaway_task_detail
                                            {
                                                LOC = locModel.LOC,
                                                PUTAWAY_QTY = assignQty,
                                                LOT = putawaydetail.LOT,
                                                KEY_LOT = putawaydetail.KEY_LOT,
                                                LPN_ID = putawaydetail.LPN_ID,
                                                CASE_ID = putawaydetail.CASE_ID,
                                                OWNER_ID = putawaydetail.OWNER_ID,
                                                SKU_OWNER_ID = putawaydetail.SKU_OWNER_ID,
                                                SKU_ID = putawaydetail.SKU_ID
                                            };

                                            // The task goes into the per-detail list, which
                                            // decides this detail's result, and into the call-wide
                                            // list used by later lookups.
                                            putawayTaskDetailModelList.Add(putawaytaskdetailModel);
                                            putawayTaskDetailAllModelList.Add(putawaytaskdetailModel);

                                            // Updating the detail itself makes the next
                                            // remaining-quantity calculation and the completion
                                            // check below see this task.
                                            putawaydetail.PUTAWAY_QTY = putawaydetail.PUTAWAY_QTY + assignQty;
                                            putawaydetail.TRANSACTION_ID = transactionid;

                                            var skulocmodel = new sku_loc()
                                            {
                                                OWNER_ID = putawaydetail.OWNER_ID,
                                                SKU_ID = putawaydetail.SKU_ID,
                                                LAST_PT_LOC = locModel.LOC
                                            };
                                            // The sku's last putaway location is updated in a task
                                            // that is started but not awaited, using the user and
                                            // session captured at the start.
                                            var whTask = new ScopedTask(() =>
                                            {
                                                UpdataSkuLoc(skulocmodel, user, userssid, wh);
                                            });
                                            whTask.Start();

                                            dicLogBusinessList[transactionid].Add(string.Format(C.R("Inbound_000063"), putawaydetail.SKU_ID, locModel.LOC, assignQty));

                                            // Once PUTAWAY_QTY is no longer below RECEIVED_QTY the
                                            // detail is complete and the flag ends the section,
                                            // group and rule-line loops in turn.
                                            if (!(putawaydetail.PUTAWAY_QTY < putawaydetail.RECEIVED_QTY))
                                            {
                                                dataIsEnough = true;
                                                break;
                                            }
                                        }
                                        // Leaves the candidate loop; the same flag is checked
                                        // again below to leave the group loop and then the
                                        // rule-line loop.
                                        if (dataIsEnough)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                            #endregion

                            // Without this check the next group would be searched even though the
                            // detail is already covered.
                            if (dataIsEnough)
                            {
                                break;
                            }
                        }

                        // Stops trying further rule lines for this detail.
                        if (dataIsEnough)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Logged when FROM_LOC excludes this rule line for the detail.
                        dicLogBusinessList[transactionid].Add(C.R("Inbound_000065"));
                    }
                }

                // Only the first task's location is reported, even when the quantity was split
                // across several locations.
                var taskModels = putawayTaskDetailModelList.FirstOrDefault();
                if (taskModels != null)
                {
                    // DATA_ID is the detail's RECEIPT_ID, DATA_LINE_ID its LINE_ID, and WH_ID is
                    // left empty.
                    attrRes.Add(new SyncResult() { WH_ID = "", DATA_ID = putawaydetail.RECEIPT_ID, DATA_LINE_ID = $"{putawaydetail.LINE_ID}", IS_OK = "Y", OTHER_INFO = taskModels.LOC, ERROR_MSG = "" });
                }
            }
            // All collected log lines are written in one background task, so logging does not hold
            // up the return.
            MultiTaskFactory.RunTask(() =>
            {
                CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            });
            // Details whose quantity was only partly covered still get a result marked "Y", as
            // long as they received at least one task.
            return attrRes;
        }
        #endregion
    }
}
