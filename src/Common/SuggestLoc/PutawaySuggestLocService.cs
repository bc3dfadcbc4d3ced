/*
 * Suggests putaway locations for one receipt line under a single putaway rule line, set through
 * SetRule, with SetRelatedData and SetPutawayLocGroup supplying the receipt context and location
 * groups. A request first passes the rule's pack, SKU property, from-location, receipt,
 * receiving-detail and SKU constraints. It then reuses a location already tied to the same LPN,
 * from this instance's in-memory map or from an in-process putaway task. Failing that, a strategy
 * built from the rule's putaway strategy produces candidates, location validation drops rejected
 * ones, and the list may be rotated to start at the SKU's last putaway location.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.PutawayLocGroup;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public partial class PutawaySuggestLocService : SuggestLocBaseService
    {
        /// <summary>
        /// Receipt context used by the receipt and receiving-detail checks and by the strategy; it
        /// must be set before GetSuggestLocIds runs, since that method calls Register on it first.
        /// </summary>
        private ReceiptRelatedData relatedData;
        private putaway_rule_detail rule;
        private PutawayLocGroupProvider locGroupProvider;
        /// <summary>
        /// LPN id to suggested location, filled through Add, so that later lines of the same LPN
        /// get the same location.
        /// </summary>
        private ConcurrentDictionary<string, string> LpnCorrespondingLocDic;
        private CacheRuleInfo ruleInfo;
        private void InitializeData() { LpnCorrespondingLocDic = new ConcurrentDictionary<string, string>(); }

        public PutawaySuggestLocService(IWmsWorkContext unity) : base(unity)
        {
            ruleInfo = unity.Resolve<CacheRuleInfo>();
            InitializeData();
        }

        /// <summary>
        /// Every rule-dependent method reads the rule through this property, so any call made
        /// before SetRule throws.
        /// </summary>
        protected putaway_rule_detail Rule { get { if (rule == null) { throw new TypeInitializationException("must SetRule first", null); } return rule; } }

        public void SetRule(putaway_rule_detail rule)
        {
            this.rule = rule;
            this.Reset();
        }

        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void SetPutawayLocGroup(PutawayLocGroupProvider locGroupProvider)
        {
            this.locGroupProvider = locGroupProvider;
        }



        /// <summary>
        /// The LPN-based result is returned as is, without location validation or sorting; only
        /// strategy-built candidates go through those two steps.
        /// </summary>
        protected override List<string> GetSuggestLocIds(SuggestLocRequestDTO request)
        {
            relatedData.Register(request.ReceiptId);
            if (!IsConstraintPass(request))
            {
                return new List<string>();
            }
            var locs = GetSuggestLocIdsByLpn(request);
            if (StringHelper.IsEmpty(locs))
            {
                locs = GetSuggestLocIdsByStrategy(request);
                locs = ValidateLocUsingPutawayStrategy(locs, request);
                locs = this.Sort(locs, request);
            }
            return locs;
        }

        public virtual string GetLastptLoc(SuggestLocRequestDTO request)
        {
            // The SKU owner takes precedence over the order owner; with no SKU-location record the
            // result is an empty string.
            var skuloc = ownerInfo.GetSkuLoc(request.SkuOwnerId ?? request.OwnerId, request.SkuId);
            return skuloc != null ? skuloc.LAST_PT_LOC : "";
        }

        /// <summary>
        /// Rotates the candidates so the last putaway location comes first, then the later entries,
        /// then the earlier ones in reverse order; e.g. [A,B,C,D] with last location C gives
        /// [C,D,B,A].
        /// </summary>
        private List<string> Sort(List<string> locIds, SuggestLocRequestDTO request)
        {
            if (Rule.IS_PRIOR_LAST_PTLOC == "Y")
            {
                List<string> results = new List<string>();
                var lastloc = GetLastptLoc(request);
                // A last location that is not among the candidates maps to index 0, which leaves
                // the order unchanged.
                int index = locIds.IndexOf(lastloc); index = index == -1 ? 0 : index;
                if (index >= 0)
                {
                    results.AddRange(locIds.Skip(index).ToList());
                    if (index > 0)
                    {

                        for (int i = index - 1; i > -1; i--)
                        {
                            results.Add(locIds[i]);
                        }
                    }
                }
                locIds = results;
            }
            return locIds;
        }

        List<string> GetSuggestLocIdsByLpn(SuggestLocRequestDTO request)
        {
            // Reuse applies only when the request carries an LPN and the same-LPN-to-same-location
            // option is on.
            if (CommonMethod.CheckIsNull(request?.LpnId) || !Options.IsSameLpnToSameLoc)
            {
                return new List<string>();
            }
            if (HasValue(request.LpnId))
            {
                return new List<string> { GetSuggestLoc(request.LpnId) };
            }
            string ownerId = request.SkuOwnerId ?? request.OwnerId;
            // Looks for tasks of this owner and LPN that are still processing, read without
            // tracking; if none are found, a second lookup goes through unitofWorkWrap.
            var tasks = repository.GetQueryableByQuery<putaway_task_detail>().Where(x => x.OWNER_ID == ownerId && x.LPN_ID == request.LpnId && x.PT_STATUS_SC == PutawayStatus.Processing).AsNoTracking().ToList();
            if (tasks == null || !tasks.Any())
            {
                tasks = unitofWorkWrap.GetByQuery<putaway_task_detail>(x => x.OWNER_ID == ownerId && x.LPN_ID == request.LpnId && x.PT_STATUS_SC == PutawayStatus.Processing); ;
            }
            // A task for the same SKU is preferred; otherwise any task of the LPN decides the
            // location.
            var task = tasks.FirstOrDefault(x => x.SKU_ID == request.SkuId) ?? tasks.FirstOrDefault(); ;
            if (task == null)
            {
                return new List<string>();
            }
            return new List<string> { task.SUGGEST_LOC };
        }

        List<string> GetSuggestLocIdsByStrategy(SuggestLocRequestDTO request)
        {
            relatedData.Register(request.ReceiptId);
            var putawayStrategy = repository.GetQueryableByQuery<putaway_strategy>().AsNoTracking()
                .FirstOrDefault(f => f.PUTAWAY_STRATEGY_ID == Rule.PUTAWAY_STRATEGY_ID && f.IS_ACTIVE == ConstMessage.Y);
            CheckPutawayStrategyExist(putawayStrategy);
            // The factory receives the rule, the strategy record, the receipt context and the
            // location groups, and the returned instance builds the candidate list.
            var putawayStrategyInstance = PutawayStrategyFactory.CreateInstace(unity, Rule, putawayStrategy, relatedData, locGroupProvider);
            // Extra location filters from the caller's options, if any, narrow what BuildLoc
            // returns.
            putawayStrategyInstance.AppendLocCondition(this.Options?.AppendLocCondition);
            var results = putawayStrategyInstance.BuildLoc(request);
            return results;
        }

        /// <summary>
        /// 用货位分配策略(上架/入库)校验候选库位, 校验不通过的库位剔除
        /// </summary>
        List<string> ValidateLocUsingPutawayStrategy(List<string> locIds, SuggestLocRequestDTO request)
        {
            var locationService = unity.Resolve<SCM.WMS7.Service.IService.ILocationService>();
            // Candidate order is kept; a location stays only when LocValidateCheck completes for
            // the putaway/inbound operation with this request's quantity, LPN, case, SKU, owner,
            // lot and receipt.
            return locIds.Where(loc =>
            {
                try
                {
                    locationService.LocValidateCheck(loc, LocStrategyOperationType.Putaway, LocStrategyBusinessType.Inbound, new LocStrategyData
                    {
                        Qty = request.Qty,
                        LpnId = request.LpnId,
                        CaseId = request.CaseId,
                        SkuId = request.SkuId,
                        OwnerId = request.OwnerId,
                        Loc = loc,
                        KeyLot = request.KeyLot,
                        OrderId = request.ReceiptId
                    });
                    return true;
                }
                catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException)
                {
                    // Only a business rejection drops the location; any other exception propagates
                    // out of the whole suggestion.
                    return false;
                }
            }).ToList();
        }

        void CheckPutawayStrategyExist(putaway_strategy putawayStrategy)
        {
            if (putawayStrategy == null)
            {
                // Raised when the rule's strategy id has no active strategy record, which stops
                // the suggestion instead of returning an empty list.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("PUTAWAY_STRATEGY_ID"), Rule.PUTAWAY_STRATEGY_ID));
            }
        }

        /// <summary>
        /// 约束判断 约束列表
        ///   packId 规则约束的包装
        ///   skuProperty 规则约束的实物属性
        ///   fromloc 
        ///   lotTemplateId
        ///   skuabc
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        bool IsConstraintPass(SuggestLocRequestDTO request)
        {
            // Each of these three checks fails only when both the rule and the request give a
            // value and they differ; an empty value on either side counts as a match.
            if (!string.IsNullOrEmpty(Rule.PACK_ID) && !string.IsNullOrEmpty(request.PackId) && Rule.PACK_ID != request.PackId)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(Rule.SKU_PROPERTY) && request.Lot != null && !string.IsNullOrEmpty(request.Lot.SKU_PROPERTY) && Rule.SKU_PROPERTY != request.Lot.SKU_PROPERTY)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(Rule.FROM_LOC) && !string.IsNullOrEmpty(request.FromLoc) && Rule.FROM_LOC != request.FromLoc)
            {
                return false;
            }

            // Receipt and receiving-detail filters are checked only when the request names a
            // receipt or a receiving-detail guid; the SKU filters always run.
            if (!string.IsNullOrEmpty(request.ReceiptId) && !IsReceiptConstraintPass(request))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(request.RDHGuid) && !IsRDHConstraintPass(request))
            {
                return false;
            }

            return IsSkuConstraintPass(request);
        }
        bool IsReceiptConstraintPass(SuggestLocRequestDTO request)
        {
            QueryModel queryModel = new QueryModel();
            // ORDER_TYPE_SC holds a comma-separated list of receipt types, turned into an IN
            // condition; e.g. "PO,RT" admits either type.
            if (!string.IsNullOrEmpty(Rule.ORDER_TYPE_SC)) { queryModel.Items.Add(new ConditionItem() { Field = "RECEIPT_TYPE_SC", Method = QueryMethod.IN, Value = Rule.ORDER_TYPE_SC.Split(',') }); }
            var filters = ruleInfo.GetPutawayRuleOrderFiltersByLineId(Rule.PUTAWAY_RULE_ID, Rule.LINE_ID);
            var ruleSetValues = filters.ToRuleSetValue();
            queryModel.Items.AddRange(ruleSetValues.ToSearchQuery().Items);
            // With no condition at all the receipt passes; otherwise a single receipt DTO
            // assembled from the order, arrival, partner, transport and user-defined data must
            // satisfy the query.
            if (queryModel.Items.Count > 0)
            {
                var dto = AutoMapper.BuilderDTO<ReceiptEditDTO>(relatedData.GetOrder(), relatedData.GetReceiptArrival(), relatedData.GetPartner(), relatedData.GetTransports(), relatedData.GetUdf());
                bool vaild = new List<ReceiptEditDTO>(1) { dto }.AsQueryable().Where(queryModel).Any();
                return vaild;
            }
            return true;
        }
        bool IsRDHConstraintPass(SuggestLocRequestDTO request)
        {
            var filters = ruleInfo.GetPutawayRuleReceivingFiltersByLineId(Rule.PUTAWAY_RULE_ID, Rule.LINE_ID);
            var ruleSetValues = filters.ToRuleSetValue();
            QueryModel queryModel = ruleSetValues.ToSearchQuery();
            if (queryModel.Items.Count > 0)
            {
                var rdhs = relatedData.GetRDHs(request.RDHGuid);
                // Passes if at least one receiving-detail record for the guid matches the rule's
                // filters.
                bool vaild = rdhs.AsQueryable().Where(queryModel).Any();
                return vaild;
            }
            return true;
        }
        bool IsSkuConstraintPass(SuggestLocRequestDTO request)
        {
            QueryModel queryModel = new QueryModel();
            if (!string.IsNullOrEmpty(Rule.LOT_TEMPLATE_ID)) { queryModel.Items.Add(new ConditionItem() { Field = "LOT_TEMPLATE_ID", Value = Rule.LOT_TEMPLATE_ID }); }
            if (!string.IsNullOrEmpty(Rule.SKU_ABC)) { queryModel.Items.Add(new ConditionItem() { Field = "ABC", Value = Rule.SKU_ABC }); }
            var filters = ruleInfo.GetPutawayRuleSkuFiltersByLineId(Rule.PUTAWAY_RULE_ID, Rule.LINE_ID);
            var ruleSetValues = filters.ToRuleSetValue();
            queryModel.Items.AddRange(ruleSetValues.ToSearchQuery().Items);
            if (queryModel.Items.Count > 0)
            {
                string ownerId = request.SkuOwnerId ?? request.OwnerId;
                // The SKU DTO combines the SKU, alias, barcode, SKU rule and user-defined data of
                // the effective owner, and the rule's lot template, ABC class and SKU filters are
                // run against it.
                var query = AutoMapper.BuilderDTO<SkuEditDTO>(ownerInfo.GetSku(ownerId, request.SkuId), ownerInfo.GetSkuAlias(ownerId, request.SkuId), ownerInfo.GetSkuBarcode(ownerId, request.SkuId), ownerInfo.GetSkuRule(ownerId, request.SkuId), ownerInfo.GetSkuUdf(ownerId, request.SkuId));
                var queryResults = new List<SkuEditDTO>(1) { query }.AsQueryable().Where(queryModel);
                bool vaild = queryResults.Any();
                return vaild;
            }
            return true;
        }
        protected override SuggectLocConstraintSetting InitConstraintSetting()
        {
            var settings = WmsAutoMapper.Mapper.Map<putaway_rule_detail, SuggectLocConstraintSetting>(Rule);
            // With split suggestion on, the limit-quantity fields are cleared here, by the
            // property names of SuggectLocLimitQtyConstraintSetting, because
            // InitLimitQtyConstraintSetting supplies them in that mode.
            if (Rule.IS_SPLIT_SUGGEST_LOC == ConstMessage.Y)
            {
                settings.Clear(typeof(SuggectLocLimitQtyConstraintSetting).GetProperties().Select(n => n.Name).ToArray());
            }
            return settings;
        }

        protected override SuggectLocLimitQtyConstraintSetting InitLimitQtyConstraintSetting()
        {
            // Without split suggestion no quantity limits come from the rule.
            if (Rule.IS_SPLIT_SUGGEST_LOC != ConstMessage.Y) return new SuggectLocLimitQtyConstraintSetting();
            return WmsAutoMapper.Mapper.Map<putaway_rule_detail, SuggectLocLimitQtyConstraintSetting>(Rule);
        }

        public void Add(string lpnId, string Loc)
        {
            // The first location recorded for an LPN is kept; later calls for the same LPN do not
            // replace it.
            if (!LpnCorrespondingLocDic.ContainsKey(lpnId))
            {
                LpnCorrespondingLocDic.TryAdd(lpnId, Loc);
            }
        }

        public bool HasValue(string key)
        {
            return LpnCorrespondingLocDic.TryGetValue(key, out _);
        }
        private string GetSuggestLoc(string key)
        {
            if (LpnCorrespondingLocDic.TryGetValue(key, out string v))
            {

                return v;
            }
            // An unknown LPN yields an empty string, not null.
            return string.Empty;
        }
    }
}
