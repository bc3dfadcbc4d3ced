/*
 * Common base of the putaway strategies. The constructor pulls the owner cache, repository,
 * receipt cache and unit of work from the work context. The factory or caller then sets Rule,
 * Strategy, related data and location group, and each subclass implements BuildLoc.
 * GetRuleCondition turns the rule's location fields into a SQL fragment of AND clauses that
 * subclasses splice into their queries.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Model.PutawayConfig;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.PutawayLocGroup;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy
{
    /// <summary>
    ///  上架策略基类
    /// </summary>
    public abstract partial class PutawayStrategyBase
    {
        protected Quantum.Framework.IWmsWorkContext unity;
        protected CacheOwnerInfo ownerInfo;
        protected CrudRepositoryBase aini;
        private ReceiptRelatedData relatedData;
        private PutawayLocGroupProvider locGroupProvider;
        /// <summary>
        /// Raw SQL added to the location condition after the fixed status clauses; set through
        /// AppendLocCondition.
        /// </summary>
        private string appendLocCondition;

        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// The receipt data (the context's cached receipt data, or the one set with SetRelatedData).
        /// </summary>
        protected ReceiptRelatedData RelatedData => relatedData;

        /// <summary>
        /// Takes the caches, repository and unit of work wrap of the context.
        /// </summary>
        private void Init(Quantum.Framework.IWmsWorkContext unity)
        {
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            aini = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// 生成上架库位
        /// </summary>
        /// <returns></returns>
        public abstract List<string> BuildLoc(SuggestLocRequestDTO request);




        public PutawayStrategyBase(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            Init(unity);
        }

        /// <summary>
        /// 追加货位条件 用于特殊%查询
        /// </summary>
        public void AppendLocCondition(string condition) => appendLocCondition = condition;

        /// <summary>
        /// Leaves context, caches, repository and related data null; of the members here, only the
        /// setters and GetRuleCondition work without them.
        /// </summary>
        public PutawayStrategyBase() { }

        /// <summary>
        /// 给上架策略注册关联数据
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// A null provider is allowed; GetRuleCondition then adds no group condition.
        /// </summary>
        public void SetPutawayLocGroup(PutawayLocGroupProvider locGroupProvider)
        {
            this.locGroupProvider = locGroupProvider;
        }
        /// <summary>
        /// 上架规则信息
        /// </summary>
        public putaway_rule_detail Rule { get; set; }
        /// <summary>
        /// 上架策略信息
        /// </summary>
        public putaway_strategy Strategy { get; set; }

        /// <summary>
        /// Escapes text for a single-quoted SQL literal by doubling each backslash and each quote,
        /// so A'B\C becomes A''B\\C.
        /// </summary>
        private static string SqlText(string value) => value.Replace("\\", "\\\\").Replace("'", "''");

        /// <summary>
        /// Every clause begins with AND, so the result can follow an existing WHERE. Empty text
        /// fields and null or zero numeric fields add nothing, while the active and OK status
        /// clauses are always added. A rule with only LOC_FLOOR F1 gives " AND LOCATION.LOC_FLOOR =
        /// 'F1' AND LOCATION.IS_ACTIVE = 'Y' AND LOCATION.STATUS = 'OK'" plus any appended and
        /// group conditions.
        /// </summary>
        protected string GetRuleCondition()
        {
            // 拼写 location 表的过滤条件
            string condition = string.Empty;
            if (!string.IsNullOrEmpty(Rule.TO_LOC))
            {
                condition = condition + " AND LOCATION.LOC =  '" + SqlText(Rule.TO_LOC) + "'";
            }

            if (!string.IsNullOrEmpty(Rule.TO_ZONE_ID))
            {
                // TO_ZONE_ID is a comma list turned into an IN list, so Z1,Z2 gives IN
                // ('Z1','Z2'); escaping happens before the split.
                condition = condition + "  AND LOCATION.ZONE_ID IN ('" + string.Join("','", SqlText(Rule.TO_ZONE_ID).Split(',').ToList()) + "')";
            }

            if (!string.IsNullOrEmpty(Rule.LOC_USAGE_SC))
            {
                condition = condition + "  AND LOCATION.LOC_USAGE_SC = '" + SqlText(Rule.LOC_USAGE_SC) + "'";
            }

            if (!string.IsNullOrEmpty(Rule.LOC_CATEGORY_SC))
            {
                condition = condition + "  AND LOCATION.LOC_CATEGORY_SC = '" + SqlText(Rule.LOC_CATEGORY_SC) + "'";
            }

            if (!string.IsNullOrEmpty(Rule.LOC_HANDLING_SC))
            {
                condition = condition + "  AND LOCATION.LOC_HANDLING_SC = '" + SqlText(Rule.LOC_HANDLING_SC) + "'";
            }

            if (!string.IsNullOrEmpty(Rule.LOC_ABC_SC))
            {
                condition = condition + "  AND LOCATION.LOC_ABC_SC = '" + SqlText(Rule.LOC_ABC_SC) + "'";
            }

            // LOC_PROPERTY is matched against the LOC_FLAG column.
            if (!string.IsNullOrEmpty(Rule.LOC_PROPERTY))
            {
                condition = condition + "  AND LOCATION.LOC_FLAG = '" + SqlText(Rule.LOC_PROPERTY) + "'";
            }

            if (!string.IsNullOrEmpty(Rule.LOC_GROUP))
            {
                condition = condition + "  AND LOCATION.LOC_GROUP = '" + SqlText(Rule.LOC_GROUP) + "'";
            }

            if (!string.IsNullOrEmpty(Rule.TO_AREA_ID))
            {
                // Areas are resolved to their zones through AREA_DETAIL, with TO_AREA_ID split on
                // commas like TO_ZONE_ID.
                condition = condition + "  AND LOCATION.ZONE_ID IN (SELECT AREA_DETAIL.ZONE_ID FROM AREA_DETAIL AREA_DETAIL WHERE AREA_DETAIL.AREA_ID IN ('" + string.Join("','", SqlText(Rule.TO_AREA_ID).Split(',').ToList()) + "'))";
            }

            if (!string.IsNullOrEmpty(Rule.LOC_FLOOR))
            {
                condition = condition + "  AND LOCATION.LOC_FLOOR = '" + SqlText(Rule.LOC_FLOOR) + "'";
            }

            // Numeric limits are inserted unquoted and must equal the location's value exactly.
            if (Rule.LOC_LEVEL != null && Rule.LOC_LEVEL != 0)
            {
                condition = condition + "  AND LOCATION.LOC_LEVEL = " + Rule.LOC_LEVEL + "";
            }

            if (Rule.SKU_KINDS_QTY != null && Rule.SKU_KINDS_QTY != 0)
            {
                condition = condition + "  AND LOCATION.MAX_SKU_KINDS_QTY = " + Rule.SKU_KINDS_QTY + "";
            }

            if (Rule.LOT_KINDS_QTY != null && Rule.LOT_KINDS_QTY != 0)
            {
                condition = condition + "  AND LOCATION.MAX_LOT_KINDS_QTY = " + Rule.LOT_KINDS_QTY + "";
            }

            condition += "  AND LOCATION.IS_ACTIVE = 'Y' ";
            condition += "  AND LOCATION.STATUS = 'OK' ";

            // The appended condition and the group's RuleCondition are added as given, without
            // escaping.
            if (!string.IsNullOrEmpty(appendLocCondition))
            {
                condition += appendLocCondition;
            }

            if(locGroupProvider!=null)
            {
                condition = $"{condition} {locGroupProvider.RuleCondition}";
            }

            return condition;
        }
    }

}
