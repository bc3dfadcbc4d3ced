/*
 * Works out, for one owner's SKU, the set of other SKUs it must not be combined with under a mutex
 * rule of a given type. InitSku stores the owner and SKU and clears earlier results. When a type
 * is given, it loads the SKU's rule details, resolves their constraints and queries matching
 * active SKUs into MutexSkuIds. Results are kept per rule id for the life of the instance, so
 * later SKUs sharing a rule skip the lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.DataAccess;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Common;

namespace SCM.WMS7.Service.Common
{
    public abstract class SkuMutexServiceBase
    {
        protected CacheOwnerInfo ownerInfo;

        protected Cache.CacheLocationData locData;

        ISkuMutexRuleService ruleService;

        IConstraintService constraintService;

        protected CrudRepositoryBase repo;

        /// <summary>
        /// 当前要配置的SKUOwner
        /// </summary>
        protected string ownerId;

        /// <summary>
        /// 当前配置的SKU
        /// </summary>
        protected string skuId;

        /// <summary>
        /// 该SKU的 互斥SKU集合
        /// </summary>
        public HashSet<string> MutexSkuIds { get; private set; }

        /// <summary>
        /// Null means nothing has been loaded for the current SKU; an empty list means loading ran
        /// and no detail applies.
        /// </summary>
        private List<sku_mutex_rule_detail> RuleDetails { get; set; }


        /// <summary>
        /// 当前配置的SKU 的规则
        /// </summary>
        protected sku_rule SkuRule
        {
            get
            {
                // This is read from the owner cache on every access, so it follows whichever
                // ownerId and skuId InitSku last set.
                return ownerInfo.GetSkuRule(ownerId, skuId);
            }
        }

        /// <summary>
        /// 检查是否存在互斥规则
        /// </summary>
        protected virtual bool? HasMutex
        {
            get
            {
                if (RuleDetails == null)
                {
                    return null;
                }
                // There are three states: null before loading, false when loading found no mutex
                // SKUs (no rule id, or no detail of the type), and true otherwise.
                return MutexSkuIds != null && MutexSkuIds.Count > 0;
            }
        }

        /// <summary>
        /// 该SKU当前有互斥SKU信息
        /// </summary>
        public bool HasMutexSku
        {
            get
            {
                if (HasMutex != null)
                {
                    return HasMutex.Value;
                }
                return false;
            }
        }

        /// <summary>
        /// 操作某个货主下的某个SKU
        /// </summary>
        public SkuMutexServiceBase()
        {

        }

        /// <summary>
        /// 操作某个货主下的某个SKU, with the caches and services of the work context
        /// </summary>
        protected SkuMutexServiceBase(IWmsWorkContext unity)
        {
            // All collaborators come from the work context; the parameterless constructor leaves
            // them null.
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<Cache.CacheLocationData>();
            this.ruleService = unity.Resolve<ISkuMutexRuleService>();
            this.constraintService = unity.Resolve<IConstraintService>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }


        /// <summary>
        /// 切换配置的SKU
        /// </summary>
        /// <param name="skuId"></param>
        public virtual void InitSku(string ownerId, string skuId)
        {
            InitSku(ownerId, skuId, null);
        }

        /// <summary>
        /// 切换配置的SKU，并配置sku规则
        /// </summary>
        /// <param name="skuId"></param>
        public void InitSku(string ownerId, string skuId, SkuMutexType? type)
        {
            this.ownerId = ownerId;
            this.skuId = skuId;

            // The previous SKU's results are cleared first, so a call without a type leaves
            // HasMutexSku false instead of reporting the earlier SKU.
            Reset();

            if (type != null)
            {
                InitSkuMutexRuleDetails(type.Value);
            }
        }

        protected void Reset()
        {
            MutexSkuIds = null;
            RuleDetails = null;
        }

        protected void InitSkuMutexRuleDetails(SkuMutexType type)
        {
            var skuRule = this.SkuRule;
            if (string.IsNullOrEmpty(skuRule.SKU_MUTEX_RULE_ID))
            {
                // A SKU with no mutex rule id gets an empty detail list and no mutex set, so
                // HasMutex becomes false and nothing is cached.
                this.RuleDetails = new List<sku_mutex_rule_detail>();
            }
            else
            {
                // A rule already worked out by this instance is reused, which skips both service
                // calls and the SKU query.
                if (RecoverRecord())
                {
                    return;
                }

                var typeCode = type.Ordinal().ToString();
                // A detail applies when its comma-separated type list holds the type's ordinal as
                // a whole entry: with ordinal 2, "1,2" matches but "12" does not.
                this.RuleDetails = ruleService.GetDetails(skuRule.SKU_MUTEX_RULE_ID).Where(n => n.SKU_MUTEX_TYPE != null && n.SKU_MUTEX_TYPE.Split(',').Contains(typeCode)).ToList();

                if (this.RuleDetails.Count > 0)
                {
                    //查询关联的约束
                    var constraintIds = this.RuleDetails.Select(n => n.CONSTRAINT_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                    List<constraints_detail> constraintDetails = null;
                    if (constraintIds.Count > 0)
                    {
                        constraintDetails = constraintService.GetDetailsByIds(constraintIds);
                    }

                    if (constraintDetails == null)
                    {
                        constraintDetails = new List<constraints_detail>();
                    }
                    var skuMutIDs = new List<string>();
                    //根据每一条规则配置的满足条件的SKU
                    foreach (var d in RuleDetails)
                    {
                        // A detail without a constraint id passes null, so no constraint filter is
                        // applied; a detail with an id gets only its own constraint rows.
                        var conds = string.IsNullOrEmpty(d.CONSTRAINT_ID) ? null : constraintDetails.Where(n => n.CONSTRAINT_ID == d.CONSTRAINT_ID).ToArray();
                        var mutIds = GetMutexSkuIds(d, conds);
                        // Union merges each detail's SKUs without duplicates, so the mutex set
                        // holds every SKU matched by any applying detail.
                        skuMutIDs = skuMutIDs.Union(mutIds).ToList();
                    }

                    this.MutexSkuIds = new HashSet<string>(skuMutIDs);
                }



                // This is also reached when no detail applies, so that outcome (empty details,
                // null set) is cached as well.
                RecordRuleResult();
            }
        }

        /// <summary>
        /// 尝试回填之前获取的SKU CODE规则信息
        /// </summary>
        /// <returns></returns>
        private bool RecoverRecord()
        {
            // The lookup uses the current SKU's rule id, so InitSku must have set ownerId and
            // skuId first.
            if (ruleResultMap.ContainsKey(SkuRule.SKU_MUTEX_RULE_ID))
            {
                dynamic obj = ruleResultMap[SkuRule.SKU_MUTEX_RULE_ID];

                // Copies are taken so that later changes to this instance's collections do not
                // alter the cached entry.
                this.RuleDetails = new List<sku_mutex_rule_detail>(obj.RuleDetails);
                this.MutexSkuIds = (obj.MutexSkuIds == null) ? null : new HashSet<string>(obj.MutexSkuIds);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 缓存SKU CODE规则信息
        /// </summary>
        private void RecordRuleResult()
        {
            // Copies are stored under the rule id; RecoverRecord always checks the same key first,
            // so Add never meets a duplicate here.
            ruleResultMap.Add(SkuRule.SKU_MUTEX_RULE_ID, new { RuleDetails = new List<sku_mutex_rule_detail>(this.RuleDetails), MutexSkuIds = this.MutexSkuIds == null ? null : new HashSet<string>(this.MutexSkuIds) });
        }

        private Dictionary<string, object> ruleResultMap = new Dictionary<string, object>();

        /// <summary>
        /// 根据规则反查满足条件的SKU
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private IEnumerable<string> GetMutexSkuIds(sku_mutex_rule_detail d, IEnumerable<constraints_detail> constraintDetails)
        {
            DynamicSearch.Model.QueryModel query = null;
            // The query starts from all active SKUs of the current owner, and each non-empty comma
            // list on the detail narrows it by exact match on that field, e.g. "C1,C2" keeps SKUs
            // of class C1 or C2.
            var skus = repo.GetQueryableByQuery<v_sku_list>(n => n.OWNER_ID == this.ownerId && n.IS_ACTIVE == "Y", false);


            if (!string.IsNullOrEmpty(d.SKU_CLASS_ID))
            {
                var skuClassIds = d.SKU_CLASS_ID.Split(',');
                skus = skus.Where(n => skuClassIds.Contains(n.SKU_CLASS_ID));
            }
            if (!string.IsNullOrEmpty(d.SKU_CLASS_ID2))
            {
                var skuClassId2s = d.SKU_CLASS_ID2.Split(',');
                skus = skus.Where(n => skuClassId2s.Contains(n.SKU_CLASS_ID2));
            }
            if (!string.IsNullOrEmpty(d.LIEF_CYCLE))
            {
                var liefCycles = d.LIEF_CYCLE.Split(',');
                skus = skus.Where(n => liefCycles.Contains(n.LIEF_CYCLE));
            }
            if (!string.IsNullOrEmpty(d.FREIGHT_CLASS_SC))
            {
                var freightClass = d.FREIGHT_CLASS_SC.Split(',');
                skus = skus.Where(n => freightClass.Contains(n.FREIGHT_CLASS_SC));
            }
            if (!string.IsNullOrEmpty(d.SKU_FEATURES))
            {
                var skuFeatures = d.SKU_FEATURES.Split(',');
                skus = skus.Where(n => skuFeatures.Contains(n.SKU_FEATURES));
            }
            if (!string.IsNullOrEmpty(d.TEMPERATURE_PSC))
            {
                var temperaturePSC = d.TEMPERATURE_PSC.Split(',');
                skus = skus.Where(n => temperaturePSC.Contains(n.TEMPERATURE_PSC));
            }

            if (constraintDetails != null)
            {
                // The constraint rows are turned into a dynamic search query and applied to the
                // same queryable.
                query = constraintDetails.ToRuleSetValue(false).ToSearchQuery();
                skus = skus.Where(query, "");
            }

            try
            {
                // The query runs only here, so errors from a bad constraint surface inside this
                // try; at most MAX_SKU_MUTEX_COUNT ids are returned.
                return skus.Select(n => n.SKU_ID).Take(d.MAX_SKU_MUTEX_COUNT).ToArray();
            }
            catch (Exception ex)
            {
                LogEx.LogInfo("获取GetMutexSkuIds失败:[filter:" + query.JsonSerializer() + "]" + ex.JsonSerializer());
                // The filter and the error are logged, then replaced by a business error that
                // names the rule id and line id of the detail.
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]约束配置有误,无法解析", C.R(nameof(d.SKU_MUTEX_RULE_ID)), d.SKU_MUTEX_RULE_ID, C.R(nameof(d.LINE_ID)), d.LINE_ID));
            }
        }

    }
}
