/*
 * Routes lookups of default-rule source data for one detail line. SKU tables are read from the
 * owner cache, keyed by the line's owner and SKU id. Order tables go to the subclass's
 * GetPrimaryData, and any other table yields null. Subclasses supply the order data and the
 * constraint and current table names, and the order-table set is computed from those names each
 * time it is queried.
 */
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    /// <summary>
    /// 数据默认规则处理通用抽象类
    /// </summary>
    public abstract class DataDefaultRuleAbstractDetailProcessor : DataDefaultRuleAbstractProcessor
    {
        /// <summary>
        /// Owner cache from the work context, queried for the SKU tables by owner and SKU id.
        /// </summary>
        private CacheOwnerInfo ownerInfo;
        protected readonly IEnumerable<string> skuTableNames;
        private readonly IEnumerable<string> primaryTableNames;
        protected abstract string PrimaryOrderType { get; }

        protected DataDefaultRuleAbstractDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.skuTableNames = new[] { "SKU", "SKU_RULE", "SKU_UDF", "SKU_ALIAS" };
            // The order tables of the constraints (read when used, after the subclass has set
            // them), other than the SKU tables and the detail's own tables.
            this.primaryTableNames = Enumerable.Repeat(this, 1).SelectMany(n => n.ConstraintsTableNames).Except(skuTableNames).Except(CurrentTableNames);
        }
        /// <summary>
        /// The owner of the item's SKU: its SKU_OWNER_ID, else its OWNER_ID.
        /// </summary>
        protected virtual string GetOwnerId<T>(T item)
        {
            var type = item?.GetType();
            // A null item gives null. SKU_OWNER_ID wins only when the property exists and holds a
            // non-null value, so an item with SKU_OWNER_ID null and OWNER_ID "A" yields "A".
            return (type?.GetProperty("SKU_OWNER_ID")?.GetValue(item) ?? type?.GetProperty("OWNER_ID")?.GetValue(item))?.ToString();
        }

        /// <summary>
        /// The item's SKU_ID.
        /// </summary>
        protected virtual string GetSkuId<T>(T item)
        {
            // Null when the item is null or has no SKU_ID property.
            return item?.GetType().GetProperty("SKU_ID")?.GetValue(item)?.ToString();
        }
        protected abstract object GetPrimaryData<T>(T item, string tableName);
        protected override object GetFromData<T>(T item, string tableName)
        {
            // Table names are compared exactly here, so a name must match the upper-case list
            // entries to reach the SKU lookup.
            if (this.skuTableNames.Contains(tableName))
            {
                return this.GetSkuData<T>(item, tableName);
            }
            else if (IsPrimaryTable(tableName))
            {
                return this.GetPrimaryData<T>(item, tableName);
            }
            return null;
        }
        protected bool IsPrimaryTable(string tableName)
        {
            // The set is a deferred query, so the constraint and current table names are read
            // again on each call.
            return this.primaryTableNames.Contains(tableName);
        }

        protected object GetPrimaryDataByProcessorDataKey(string primaryProcessorDataKey)
        {
            // Cached condition data wins, and null means nothing was stored under the key.
            if (this.conditionProcessorData.ContainsKey(primaryProcessorDataKey))
            {
                return this.conditionProcessorData[primaryProcessorDataKey];
            }
            return null;
        }

        private object GetSkuData<T>(T item, string tableName)
        {
            // Data already cached under the "SKU" key is returned only for the SKU table name,
            // not for SKU_RULE, SKU_UDF or SKU_ALIAS.
            if (tableName.ToUpper() == "SKU" && this.conditionProcessorData.ContainsKey("SKU"))
            {
                return this.conditionProcessorData["SKU"];
            }
            // Both ids come from the item by reflection and may be null; they are passed to the
            // cache as they are.
            var ownerId = this.GetOwnerId<T>(item);
            var skuId = this.GetSkuId<T>(item);
            switch (tableName.ToUpper())
            {
                case "SKU":
                    return ownerInfo.GetSku(ownerId, skuId);
                case "SKU_RULE":
                    return ownerInfo.GetSkuRule(ownerId, skuId);
                case "SKU_UDF":
                    return ownerInfo.GetSkuUdf(ownerId, skuId);
                case "SKU_ALIAS":
                    return ownerInfo.GetSkuAlias(ownerId, skuId);
                default:
                    return null;
            }
        }


    }
}
