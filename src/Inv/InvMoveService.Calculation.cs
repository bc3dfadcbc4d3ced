/*
 * Finds a destination location for each move-order detail that has none yet, using putaway rules
 * tied to each SKU or, failing that, to the order owner. CalculationAdviseLoc maps every SKU to a
 * move-putaway rule id. SetPutawayRuleDatas then loads those rules, their detail lines,
 * parameters, SKU filters and active strategies into the service's fields. CalculationSetToLoc
 * walks each detail through its rule lines in sequence, fetching candidate locations by strategy
 * and validating them in batches until one fits. Caches of candidate lists, rejected locations and
 * loaded location data live in CalculationSetToLoc and are shared across details, so earlier
 * details shape later ones; the unit of work is committed only after every detail has a location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Part.Update;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService
    {
        /// <summary>
        /// Loads everything the calculation reads for the rule ids in _movePutawayRuleDic and stops
        /// with a BusinessException when there is no non-empty id, when any rule is marked
        /// inactive, or when any id has no putaway_rule row. Rule detail lines are ordered by
        /// SEQ_NO, which is the priority order CalculationSetToLoc tries them in. It must run after
        /// _movePutawayRuleDic is built and before CalculationSetToLoc.
        /// </summary>
        private void SetPutawayRuleDatas()
        {
            //ruleids不能为空
            var ruleids = _movePutawayRuleDic.Values.Where(w => !string.IsNullOrEmpty(w)).ToList();
            // Empty ids are dropped first, so SKUs whose rule resolved to an empty string do not
            // count. Duplicates stay when several SKUs share a rule, which Contains lookups do not
            // mind.
            if (!ruleids.Any())
            {
                //策略ID不得为空
                throw new BusinessException(C.R("Inbound_000151"));
            }

            //上架规则表
            _putawayRules = _unitofWork.DataContext.putaway_rule.AsNoTracking()
                .Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).ToList();
            //规则没维护？请先维护上架规则
            //检查上架规则是否有效

            var valildrules = _putawayRules.Where(w => w.IS_ACTIVE == "N").ToList();
            // Only rows whose IS_ACTIVE is exactly "N" are rejected, and the message lists their
            // ids joined by commas, e.g. "R1,R3". This check runs before the missing-id check, so
            // an inactive rule is reported first.
            if (valildrules.Any())
            {
                throw new BusinessException(String.Format(C.R("Inv_000170"),
                    string.Join(",", valildrules.Select(s => s.PUTAWAY_RULE_ID).ToArray())));
            }

            // Any requested id with no matching putaway_rule row is collected and reported in the
            // same comma-joined form.
            var tempids = _putawayRules.Select(s => s.PUTAWAY_RULE_ID).ToList();
            var noids = ruleids.Where(w => !tempids.Contains(w)).ToList();
            if (noids.Any())
            {
                throw new BusinessException(String.Format(C.R("Inbound_000153"), string.Join(",", noids.ToArray())));
            }

            //上架规则明细表
            _putawayRuleDetials = _unitofWork.DataContext.putaway_rule_detail
                .Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).OrderBy(o => o.SEQ_NO)
                .ToList();
            //上架规则输出参数
            _putawayRuleParasDetials = _unitofWork.DataContext.putaway_rule_paras_detail.AsNoTracking()
                .Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).ToList();
            //上架规则sku过滤
            _putawayRuleSkuFilters = _unitofWork.DataContext.putaway_rule_sku_filter.AsNoTracking()
                .Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).ToList();


            // Strategy ids come from the rule detail lines. Inactive strategies are filtered out
            // in the next query, and strategy details and SQL rows are loaded only for the active
            // ones. A rule line that points to an inactive strategy therefore has no strategy
            // detail or SQL rows loaded.
            var putawaystrategyids = _putawayRuleDetials.Select(s => s.PUTAWAY_STRATEGY_ID).Distinct().ToList();

            //上架策略
            _putawayStrantegys = _unitofWork.DataContext.putaway_strategy.AsNoTracking()
                .Where(q => putawaystrategyids.Contains(q.PUTAWAY_STRATEGY_ID) && q.IS_ACTIVE == "Y")
                .ToList();
            //获取上架策略ID
            var pstrategyids = _putawayStrantegys.Select(s => s.PUTAWAY_STRATEGY_ID).ToList();
            //上架策略
            _putawayStrantegyDetails = _unitofWork.DataContext.putaway_strategy_detail.AsNoTracking()
                .Where(q => pstrategyids.Contains(q.PUTAWAY_STRATEGY_ID))
                .ToList();
            //上架逻辑
            _putawayStrantegySqls = _unitofWork.DataContext.putaway_strategy_sql.AsNoTracking()
                .Where(q => pstrategyids.Contains(q.PUTAWAY_STRATEGY_ID))
                .ToList();
        }

        /// <summary>
        /// 计算移库建议库位（没有过滤掉输入计算时不产生库存量的库位）
        /// </summary>
        public void CalculationAdviseLoc()
        {
            // Reads the cached SKU rule rows for the distinct SKUs of the details and keeps
            // distinct (SKU_ID, MOVE_PUTAWAY_RULE_ID) pairs. A SKU still appears more than once if
            // its rows carry different rule ids.
            var reskus = _cacheOwner.GetSkuRules(_order.SKU_OWNER_ID, Details.Select(s => s.SKU_ID).Distinct().ToArray())
                .Select(s => new { s.SKU_ID, s.MOVE_PUTAWAY_RULE_ID }).Distinct().ToList();

            var tempemptys = reskus.Where(w => string.IsNullOrEmpty(w.MOVE_PUTAWAY_RULE_ID)).ToList();

            // SKUs without their own move rule fall back to the rule on the owner record looked up
            // by _order.OWNER_ID. Their empty pairs are removed and re-added with the owner's rule
            // id. When GetOwner returns null, they are removed and not re-added.
            if (tempemptys.Any())
            {
                reskus = reskus.Where(w => !string.IsNullOrEmpty(w.MOVE_PUTAWAY_RULE_ID)).ToList();
                //获取默认货主信息
                var owner = _cacheOwner.GetOwner(_order.OWNER_ID);
                if (owner != null)
                {
                    foreach (var item in tempemptys)
                    {
                        // This anonymous object has the same property names and types, in the same
                        // order, as the projection above, so C# treats it as the same type and it
                        // can be added to reskus.
                        reskus.Add(new { item.SKU_ID, owner.MOVE_PUTAWAY_RULE_ID });
                    }
                }
            }

            // Each SKU gets one rule id, and the first pair wins. Because fallback pairs are
            // appended at the end, a SKU with both (S1,"") and (S1,R2) keeps R2 rather than the
            // owner's rule. The owner's rule id may itself be empty, and SetPutawayRuleDatas
            // ignores such values.
            _movePutawayRuleDic = reskus.GroupBy(g => g.SKU_ID)
                .ToDictionary(k => k.Key, v => v.FirstOrDefault() == null ? "" : v.FirstOrDefault().MOVE_PUTAWAY_RULE_ID);


            // The order of these steps matters. Rule data is loaded from the dictionary just
            // built, and the location search reads that rule data.
            SetPutawayRuleDatas();


            CalculationSetToLoc();

            // Reached only when every detail ended with a TO_LOC. A BusinessException from the
            // steps above propagates, so the unit of work is not committed for a partial result.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 普通计算上架库位（采用单线程提交--建议使用此方法）
        /// </summary>
        private void CalculationSetToLoc()
        {
            //方便结果管理类
            var _inboundFun = _unity.Resolve<InboundFunction>();

            // Per-detail log buffer keyed by "transaction id-LINE_ID". Every detail gets an entry
            // up front, including those skipped because TO_LOC is already set. Dictionary.Add
            // throws if two details share a LINE_ID.
            var dicLogBusinessList = new Dictionary<string, List<string>>();

            // The finally block hands the whole buffer to CommonMethod.LogBusiness on a background
            // task, so the trace is written even when a detail cannot be placed.
            try
            {
                //获取最大线程数量
                var MaxThreadCount = Details.Count < 10 ? 1 : CacheMethod.GetWhThreadCount();

                // MaxThreadCount is used here only as the batch size for loading location data: 1
                // for fewer than 10 details, otherwise the warehouse setting. detailParaValueDic
                // keeps two parameter sets per rulekey: rulekey+"ORDER" for order-level filters
                // and rulekey+"LOC" for location-rule parameters from GetLocRuleDic.
                Dictionary<string, string> locruleParaValueDic = new Dictionary<string, string>();
                Dictionary<string, Dictionary<string, string>> detailParaValueDic =
                    new Dictionary<string, Dictionary<string, string>>();

                //记录规则库位无效库位从而在该阶段不重复计算
                Dictionary<string, List<string>> locNoPassDic = new Dictionary<string, List<string>>();
                // Caches the condition string from GetPutawayRuleCondition per rulekey, so it is
                // built once per rule line and SKU.
                Dictionary<string, string> locruleWhereDic = new Dictionary<string, string>();

                //跳过库位验证
                var skipLocIds = new List<string>();

                //过滤skulocIds
                var excludelocids = new List<string>();

                //规则库位缓存
                var rulelocs = new Dictionary<string, List<string>>();

                // Location validation data from GetLocList, keyed by location id. It is shared by
                // every detail and rule line in this call, so data loaded once is reused later
                // unless a freshly fetched candidate list forces a reload.
                var logThread = new Dictionary<string, PutawayLocValid>();


                var transid = LogEx.GetTransactionId();

                foreach (var dataitem in Details)
                {
                    // For example, transaction "T1" and LINE_ID "10" give the key "T1-10".
                    var dicthreadkey = $"{transid}-{dataitem.LINE_ID}";
                    dicLogBusinessList.Add(dicthreadkey, new List<string>());

                    // Details that already have a destination keep it and are not recalculated.
                    if (!string.IsNullOrEmpty(dataitem.TO_LOC)) continue;


                    //上架规则列表(已经按优先级排好序)
                    var rules = _putawayRuleDetials.Where(f => f.PUTAWAY_RULE_ID == _movePutawayRuleDic[dataitem.SKU_ID])
                        .ToList();

                    // The rule lines come from _putawayRuleDetials in SEQ_NO order, so the first
                    // line that yields a location ends the search for this detail. The dictionary
                    // indexer above throws KeyNotFoundException for a SKU missing from
                    // _movePutawayRuleDic.
                    var sku = _cacheOwner.GetSku(_order.SKU_OWNER_ID, dataitem.SKU_ID);

                    foreach (var r in rules)
                    {
                        //计算规则唯一KEY
                        var rulekey = r.PUTAWAY_RULE_ID + r.LINE_ID + dataitem.SKU_ID;
                        // rulekey joins rule id, line id and SKU id without a separator, e.g.
                        // "R1"+"2"+"S9" gives "R12S9", so every cache keyed by it is per rule line
                        // and SKU. where stays empty when the candidate list is reused from
                        // rulelocs.
                        var where = "";

                        // A rule line applies when it names no source location or its FROM_LOC
                        // equals the detail's current LOC. Otherwise only a skip message is logged
                        // and the next line is tried.
                        if (string.IsNullOrEmpty(r.FROM_LOC) ||
                            (!string.IsNullOrEmpty(r.FROM_LOC) && r.FROM_LOC.Equals(dataitem.LOC)))
                        {
                            dicLogBusinessList[dicthreadkey].Add(String.Format(C.R("Inbound_000051"),
                                r.PUTAWAY_RULE_ID, r.LINE_ID, r.PUTAWAY_STRATEGY_ID));

                            //获取策略步骤
                            _inboundFun.BuildPutawayStrategySortLog(r.PUTAWAY_STRATEGY_ID, dicthreadkey, _repo,
                                ref dicLogBusinessList);


                            {
                                Dictionary<string, string> valueDic;

                                // Order-level conditions are built once per rulekey from the rule
                                // line's non-empty fields. For example, a line with only PACK_ID
                                // and SKU_ABC set gives {PACK_ID, SKU_ABC}.
                                if (detailParaValueDic.ContainsKey(rulekey + ("ORDER")))
                                {
                                    detailParaValueDic.TryGetValue(rulekey + ("ORDER"), out valueDic);
                                }
                                else
                                {
                                    valueDic = new Dictionary<string, string>();
                                    if (!string.IsNullOrEmpty(r.ORDER_TYPE_SC))
                                        valueDic.Add("ORDER_TYPE_SC", r.ORDER_TYPE_SC);
                                    if (!string.IsNullOrEmpty(r.PACK_ID))
                                        valueDic.Add("PACK_ID", r.PACK_ID);
                                    if (!string.IsNullOrEmpty(r.LOT_TEMPLATE_ID))
                                        valueDic.Add("LOT_TEMPLATE_ID", r.LOT_TEMPLATE_ID);
                                    if (!string.IsNullOrEmpty(r.SKU_PROPERTY))
                                        valueDic.Add("SKU_PROPERTY", r.SKU_PROPERTY);
                                    if (!string.IsNullOrEmpty(r.SKU_ABC))
                                        valueDic.Add("SKU_ABC", r.SKU_ABC);
                                    if (!string.IsNullOrEmpty(r.MOVE_TYPE_SC))
                                        valueDic.Add("MOVE_TYPE_SC", r.MOVE_TYPE_SC);
                                    detailParaValueDic.Add(rulekey + ("ORDER"), valueDic);
                                }

                                // Validation runs only when the line has at least one such
                                // condition or SKU filter rows. A true result from
                                // PutawayRuleMoveValidate moves on to the next rule line without
                                // looking for locations.
                                if (valueDic.Count > 0 || r.putaway_rule_sku_filter.Count > 0)
                                {
                                    dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000154"));
                                    if (_inboundFun.PutawayRuleMoveValidate(dicthreadkey, dicLogBusinessList, valueDic,
                                        _order,
                                        dataitem, r, sku, _cacheOwner)) continue;
                                }
                            }

                            //根据库位规则获取的库位
                            bool isreload = false;
                            // isreload marks a candidate list fetched fresh in this iteration,
                            // which makes every location in each batch reload its data.
                            // isconditionuse, set by GetPutawayLocByStrategy, decides whether the
                            // fetched list may be cached in rulelocs for later details with the
                            // same rule line and SKU.
                            bool isconditionuse = false;
                            List<string> assignLocids;
                            if (!rulelocs.ContainsKey(rulekey))
                            {
                                if (detailParaValueDic.ContainsKey(rulekey + ("LOC")))
                                {
                                    detailParaValueDic.TryGetValue(rulekey + ("LOC"), out locruleParaValueDic);
                                }
                                else
                                {
                                    locruleParaValueDic = GetLocRuleDic(r);
                                    detailParaValueDic.Add(rulekey + ("LOC"), locruleParaValueDic);
                                }

                                if (locruleWhereDic.ContainsKey(rulekey))
                                    locruleWhereDic.TryGetValue(rulekey, out where);
                                else
                                {
                                    where = GetPutawayRuleCondition(r);
                                    locruleWhereDic.Add(rulekey, where);
                                }

                                // Locations already recorded under rulekey are passed to the
                                // strategy as exclusions; excludelocids is null when none are
                                // recorded.
                                locNoPassDic.TryGetValue(rulekey, out excludelocids);
                                isconditionuse = false;
                                try
                                {
                                    assignLocids = GetPutawayLocByStrategy(_unity, r, sku, excludelocids, where,
                                        out isconditionuse);
                                }
                                catch (Exception e)
                                {
                                    // A failing strategy query does not abort the calculation. The
                                    // error text is logged and the next rule line is tried.
                                    dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000155") + e.Message);
                                    continue;
                                }

                                dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000053") +
                                    assignLocids.Count() + C.R("Inbound_000054"));
                                // A strategy that returns no locations sends the search to the
                                // next rule line.
                                if (assignLocids.Count() == 0)
                                {
                                    continue;
                                }

                                isreload = true;
                                if (isconditionuse)
                                {
                                    rulelocs.Add(rulekey, assignLocids);
                                }
                            }
                            else
                            {
                                // When a cached list is reused, GetPutawayLocByStrategy is not
                                // called. Locations recorded under rulekey since caching are
                                // removed from the list, and the list is stored back under the
                                // same key.
                                rulelocs.TryGetValue(rulekey, out assignLocids);
                                detailParaValueDic.TryGetValue(rulekey + ("LOC"), out locruleParaValueDic);
                                locNoPassDic.TryGetValue(rulekey, out excludelocids);
                                if (excludelocids != null)
                                {
                                    foreach (var exloc in excludelocids)
                                    {
                                        if (assignLocids.Contains(exloc))
                                        {
                                            assignLocids.Remove(exloc);
                                        }
                                    }

                                    rulelocs.Remove(rulekey);
                                    rulelocs.Add(rulekey, assignLocids);
                                }

                                dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000053") +
                                    assignLocids.Count() + C.R("Inbound_000054"));
                                if (assignLocids.Count() == 0)
                                {
                                    continue;
                                }
                            }


                            //将库位进行排列
                            var locs = new List<string>();
                            string strlog = string.Empty;

                            // When the rule prefers the last putaway location, the candidate list
                            // is rotated so the SKU's LAST_PT_LOC comes first and the locations
                            // before it move to the end: [A,B,C,D] with last location C gives
                            // [C,D,A,B]. If that location is not a candidate, the index falls back
                            // to 0 and the order is unchanged.
                            if (r.IS_PRIOR_LAST_PTLOC == "Y")
                            {
                                var skuloc = _cacheOwner.GetSkuLoc(dataitem.SKU_OWNER_ID, dataitem.SKU_ID);
                                var lastpt_loc = skuloc == null ? "" : skuloc.LAST_PT_LOC;
                                var lastptloc_index = assignLocids.IndexOf(lastpt_loc);
                                if (lastptloc_index > -1)
                                {
                                    dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000055") + lastpt_loc +
                                                                         C.R("Inbound_000056 "));
                                }

                                lastptloc_index = lastptloc_index == -1 ? 0 : lastptloc_index;
                                locs.AddRange(assignLocids.Skip(lastptloc_index).Take(assignLocids.Count()));
                                locs.AddRange(assignLocids.Take(lastptloc_index));
                                strlog = string.Join(",", assignLocids) + ",";
                            }
                            else
                            {
                                locs.AddRange(assignLocids);
                                strlog = string.Join(",", assignLocids) + ",";
                            }

                            // Cuts off the trailing comma. strlog is never empty here, because
                            // both branches above continue when the candidate list is empty.
                            dicLogBusinessList[dicthreadkey]
                                .Add(C.R("Inbound_000057") + strlog.Substring(0, strlog.Length - 1));
                            dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000058"));

                            //获取库位
                            List<PutawayLocValid> loclist = new List<PutawayLocValid>();


                            if (locs.Count > 0)
                            {
                                List<string> threadlocs = new List<string>();
                                List<string> dbloclocs = new List<string>();
                                // Locations are checked in batches. threadlocs collects the next
                                // locations to validate, and dbloclocs collects those whose data
                                // must be loaded first, capped at MaxThreadCount. After a fresh
                                // fetch that is every location; otherwise it is only those not yet
                                // in logThread. A batch is processed when it holds MaxThreadCount
                                // locations, when the load list is full, or at the last location.
                                // With MaxThreadCount 3 and six candidates, validation happens in
                                // two groups of three.
                                for (int i = 0; i < locs.Count; i++)
                                {
                                    threadlocs.Add(locs[i]);
                                    if (MaxThreadCount > dbloclocs.Count)
                                    {
                                        if (isreload)
                                        {
                                            dbloclocs.Add(locs[i]);
                                        }
                                        else if (!logThread.ContainsKey(locs[i]))
                                        {
                                            dbloclocs.Add(locs[i]);
                                        }
                                    }

                                    // 满足数量
                                    if (threadlocs.Count == MaxThreadCount || MaxThreadCount <= dbloclocs.Count ||
                                        i == locs.Count - 1)
                                    {
                                        if (dbloclocs.Count > 0)
                                        {
                                            // Loaded results replace any older entry for the same
                                            // location, so later validation sees the latest data.
                                            var dblocktasks = GetLocList(_unity, dbloclocs, dataitem, r, sku);
                                            foreach (var item in dblocktasks)
                                            {
                                                if (logThread.ContainsKey(item.LOC))
                                                {
                                                    logThread.Remove(item.LOC);
                                                }

                                                logThread.Add(item.LOC, item);
                                            }

                                            dbloclocs.Clear();
                                        }

                                        loclist.Clear();
                                        foreach (var loc in threadlocs)
                                        {
                                            // Each location in the batch is validated with its
                                            // loaded data, or with null when nothing was loaded
                                            // for it.
                                            PutawayLocValid loc_Valid = null;
                                            if (logThread.ContainsKey(loc))
                                            {
                                                loc_Valid = logThread[loc];
                                            }


                                            var returnval = ThreadPutawayRuleLocValidate(loc, dicthreadkey,
                                                locruleParaValueDic,
                                                dataitem, r, sku, loc_Valid);

                                            dicLogBusinessList[dicthreadkey].Add(returnval.LOG);

                                            //如果为TRUE那么就跳出
                                            if (returnval.STATUS == "Y")
                                            {
                                                // A passing location with a positive LOC_MAX_QTY
                                                // must have room for the whole move. For example,
                                                // max 100 and current 70 leave 30, so a move of 40
                                                // skips the location and a move of 30 accepts it. A
                                                // non-positive maximum skips this capacity check.
                                                if (returnval.LOC_MAX_QTY > 0)
                                                {
                                                    var cur_moveqty =
                                                        CommonMethod.GetDecValue(returnval.LOC_MAX_QTY) -
                                                        CommonMethod.GetDecValue(returnval.LOC_QTY);

                                                    if (cur_moveqty < dataitem.MOVE_QTY)
                                                    {
                                                        continue;
                                                    }
                                                }

                                                // The first passing location is kept, and the rest
                                                // of the batch is not validated.
                                                loclist.Add(returnval);
                                                break;
                                            }
                                            else
                                            {
                                                //记忆不满足条件的库位
                                                if (locNoPassDic.ContainsKey(r.PUTAWAY_RULE_ID + r.LINE_ID))
                                                {
                                                    // A rejected location is appended to the list kept
                                                    // under the rule id plus line id, a key that does
                                                    // not include the SKU.
                                                    locNoPassDic.TryGetValue(r.PUTAWAY_RULE_ID + r.LINE_ID,
                                                        out excludelocids);
                                                    excludelocids.Add(returnval.LOC);
                                                    locNoPassDic[r.PUTAWAY_RULE_ID + r.LINE_ID] = excludelocids;
                                                }
                                                else
                                                {
                                                    excludelocids = excludelocids ?? new List<string>();
                                                    excludelocids.Add(returnval.LOC);
                                                    locNoPassDic.Add(r.PUTAWAY_RULE_ID + r.LINE_ID,
                                                        excludelocids);
                                                }


                                                // With the IS_NULL_ZONE location parameter, a
                                                // rejection that reports ZONE_LOCS excludes that
                                                // whole group under rulekey and removes it from the
                                                // remaining candidates. Setting i to -1 makes the
                                                // loop restart from the first remaining location
                                                // after its increment.
                                                if (locruleParaValueDic.ContainsKey("IS_NULL_ZONE") &&
                                                    returnval.ZONE_LOCS != null && returnval.ZONE_LOCS.Any())
                                                {
                                                    locNoPassDic.TryGetValue(rulekey, out excludelocids);
                                                    excludelocids = excludelocids ?? new List<string>();
                                                    excludelocids.AddRange(returnval.ZONE_LOCS);
                                                    locNoPassDic[rulekey] = excludelocids.Distinct().ToList();

                                                    locs.RemoveAll(locs.Where(w => locNoPassDic[rulekey].Contains(w))
                                                        .ToList());
                                                    i = -1;
                                                }
                                            }
                                        }

                                        //清除此轮计算历史
                                        threadlocs.Clear();
                                        if (loclist.Any())
                                        {
                                            // The accepted location becomes the detail's TO_LOC,
                                            // and when _isModifylocstatus is set it is also put on
                                            // hold. Breaking here ends the batch loop for this
                                            // rule line.
                                            dataitem.TO_LOC = loclist.First().LOC;


                                            if (_isModifylocstatus)
                                                UpdateLocStatus(dataitem.TO_LOC);
                                            dicLogBusinessList[dicthreadkey]
                                                .Add(String.Format(C.R("Inbound_000059"), dataitem.TO_LOC));
                                            break;
                                        }
                                    }
                                }
                            }

                            // Once a destination is found, the remaining rule lines are not tried.
                            if (!string.IsNullOrEmpty(dataitem.TO_LOC))
                            {
                                break;
                            }

                            if (!skipLocIds.Contains(rulekey))
                                skipLocIds.Add(rulekey);
                            dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000064"));
                        }
                        else
                        {
                            //上架规则的源库位没有匹配到，跳过
                            dicLogBusinessList[dicthreadkey].Add(C.R("Inbound_000065"));
                        }
                    }

                    // A detail that no rule line could place aborts the whole calculation with its
                    // LINE_ID. Details placed before it keep their TO_LOC in memory, but
                    // CalculationAdviseLoc does not commit.
                    if (string.IsNullOrEmpty(dataitem.TO_LOC))
                    {
                        throw new BusinessException(String.Format(C.R("Inbound_000156"), dataitem.LINE_ID));
                    }
                }
            }
            finally
            {
                MultiTaskFactory.RunTask(() =>
                {
                    CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(),
                        UserContext.GetUserSessionID());
                });
            }
        }


        /// <summary>
        /// Marks a location as held by setting STATUS to "Hold" and passing it to _repo.Update. In
        /// this calculation it runs before CalculationAdviseLoc commits the unit of work, so the
        /// hold is part of the same commit.
        /// </summary>
        public void UpdateLocStatus(string locid)
        {
            //修改库位状态
            var loc = _repo.GetByID<location>(locid);

            loc.STATUS = "Hold";

            _repo.Update(loc);
        }
    }
}
