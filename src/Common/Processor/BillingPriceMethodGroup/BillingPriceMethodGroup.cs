/*
 * Splits billing source rows into nested groups defined by a price method and yields one
 * PriceMethodGroup per leaf, each with a computed quantity. The constructor turns the method's
 * constraint, group and time period fields into an ordered list of grouping levels. Public
 * CalcGroup recurses through those levels via GroupList, filling one shared key dictionary, and at
 * each leaf GetQtyValue sums or counts the rows. A grouping field that T lacks is looked up on the
 * SKU entities through each row's SKU_ID, and skuTypeIndex carries the matched entity from
 * GroupList into GetSkuGroup and GetSkuIdsFromGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Expend;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup
{
    public class BillingPriceMethodGroup<T>
    {
        protected CrudRepositoryBase repo;
        /// <summary>
        /// The rows to split. Results accumulate in priceGroups, which is never cleared, so a
        /// second CalcGroup call on the same instance appends a second copy of the groups.
        /// </summary>
        protected List<T> list;

        /// <summary>
        /// Level type names: a leaf's key is copied onto the PriceMethodGroup property whose name
        /// equals the type, and a key with no such property is skipped.
        /// </summary>
        const string CONSTRAINT = "Constraint", GROUP = "Group", TIMEFRAME = "TimeFrame";
        private BillingPriceMethodDTO priceMethodModel;
        private List<BillingPriceMethodGroupInfo> groupInfos;
        /// <summary>
        /// 分组后的结果
        /// </summary>
        private List<PriceMethodGroup> priceGroups;
        /// <summary>
        /// Aggregation mode: SUM, COUNT, or anything else, which yields zero; it defaults to SUM
        /// when the method leaves it empty.
        /// </summary>
        protected string statisticalMode;
        protected string packlevel;
        protected readonly Type type;
        /// <summary>
        /// Search order for grouping fields that T lacks; the first of these entity types that
        /// declares the field is used.
        /// </summary>
        protected readonly Type[] skuTypes;
        /// <summary>
        /// Index into skuTypes of the entity matched in the latest GroupList call; GetSkuGroup and
        /// GetSkuIdsFromGroup switch on it, so it must be set before they run.
        /// </summary>
        protected int skuTypeIndex;
        public BillingPriceMethodGroup(List<T> list, BillingPriceMethodDTO priceMethodModel, CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.list = list;
            this.priceMethodModel = priceMethodModel;
            var RATE_CONSTRAINT_FIELD = priceMethodModel.RATE_CONSTRAINT_FIELD;
            var GROUP_FILED = priceMethodModel.GROUP_FILED;
            var TIME_PERIOD_FIELD = priceMethodModel.TIME_PERIOD_FIELD;
            statisticalMode = priceMethodModel.STATISTICAL_MODE_SC;
            if (string.IsNullOrEmpty(statisticalMode))
                statisticalMode = "SUM";
            packlevel = priceMethodModel.BILLING_PACK_LEVEL;
            type = typeof(T);
            skuTypes = new[] { typeof(sku), typeof(sku_alias), typeof(sku_rule), typeof(sku_udf) };
            priceGroups = new List<PriceMethodGroup>();
            groupInfos = new List<BillingPriceMethodGroupInfo>();
            // Each comma-separated constraint field becomes its own level: for "A,B,C" the levels
            // are Constraint on A, Constraint2 on B and Constraint3 on C, nested in that order
            // ahead of Group and TimeFrame.
            if (!string.IsNullOrEmpty(RATE_CONSTRAINT_FIELD))
            {
                var cons = RATE_CONSTRAINT_FIELD.Split(',');
                groupInfos.Add(new BillingPriceMethodGroupInfo()
                {
                    Type = CONSTRAINT,
                    Field = cons[0],
                    Name = C.R("Processor_BillingPriceMethodGroup_000001")
                });
                for (int i = 1; i < cons.Length; i++)
                    groupInfos.Add(new BillingPriceMethodGroupInfo()
                    {
                        Type = $"{CONSTRAINT}{i + 1}",
                        Field = cons[i],
                        Name = C.R($"分级约束{i + 1}")
                    });
            }
            if (!string.IsNullOrEmpty(GROUP_FILED))
                groupInfos.Add(new BillingPriceMethodGroupInfo()
                {
                    Type = GROUP,
                    Field = GROUP_FILED,
                    Name = C.R("Processor_BillingPriceMethodGroup_000002")
                });
            // With the current time period flag set, rows are not split by time at all. Otherwise
            // time keys are formatted as HH:mm, so rows at the same minute on different days fall
            // into one group.
            if (!string.IsNullOrEmpty(TIME_PERIOD_FIELD) && !priceMethodModel.IS_CURRENT_TIME_PERIOD)
                groupInfos.Add(new BillingPriceMethodGroupInfo()
                {
                    Type = TIMEFRAME,
                    Field = TIME_PERIOD_FIELD,
                    Name = C.R("Processor_BillingPriceMethodGroup_000003"),
                    Format = "HH:mm"
                });
        }

        /// <summary>
        /// Depth-first walk: each level splits the list, records the group key under the level
        /// type, and recurses; past the last level, one PriceMethodGroup is built from the rows
        /// that reached it. With levels Constraint and Group, constraint values X and Y, and group
        /// values G1 and G2, leaves exist only for combinations that actually occur, such as (X,G1)
        /// and (Y,G2).
        /// </summary>
        private void CalcGroup(List<T> list, Dictionary<string, string> keys, int level)
        {
            if (level < groupInfos.Count)
            {
                var g = groupInfos[level];
                var gs = GroupList(list, g.Field, g.Name, g.Format);
                foreach (var item in gs)
                {
                    if (!keys.ContainsKey(g.Type))
                        keys.Add(g.Type, null);
                    // Overwriting the entry lets one dictionary serve every branch, since each
                    // level resets its own key before any leaf below it reads the dictionary.
                    keys[g.Type] = item.Key;
                    CalcGroup(item.ToList(), keys, level + 1);
                }
            }
            else
            {
                var pg = new PriceMethodGroup()
                {
                    Qty = GetQtyValue(list)
                };
                // With no levels configured, the dictionary is empty and the whole list becomes a
                // single group with only Qty set.
                foreach (var key in keys.Keys)
                {
                    var prop = ReflectionTool.GetPropertyInfoFromCache(typeof(PriceMethodGroup), key);
                    if (prop != null) prop.SetValue(pg, keys[key]);
                }
                priceGroups.Add(pg);
            }
        }

        /// <summary>
        /// 分组结果
        /// </summary>
        /// <returns></returns>
        public List<PriceMethodGroup> CalcGroup()
        {
            CalcGroup(list, new Dictionary<string, string>(), 0);
            // The current time is stamped after grouping, and the TimeFrame level was never added
            // in this mode, so nothing from GroupList is overwritten.
            if (priceMethodModel.IS_CURRENT_TIME_PERIOD)
            {
                foreach (var item in priceGroups)
                    item.TimeFrame = DateTime.Now.ToMinute(":");
            }
            return priceGroups;
        }
        /// <summary>
        /// COUNT returns the number of distinct VALUE_FIELD values, so values 5, 5 and 7 give 2.
        /// SUM leaves the switch and reaches the summing code below, and any other mode returns 0.
        /// </summary>
        private decimal GetQtyValue(List<T> list)
        {
            var valueField = priceMethodModel.VALUE_FIELD;
            switch (statisticalMode)
            {
                case "SUM":
                    break;
                case "COUNT":
                    var prop = ReflectionTool.GetPropertyInfoFromCache(typeof(T), valueField);
                    return list.Select(n => prop.GetValue(n)).Distinct().Count();
                default:
                    return 0;
            }
            List<pack_detail> packDetailList = null;
            // When a pack level is set and T has PACK_ID, the pack_detail rows at that level for
            // this group's distinct pack IDs are loaded and passed to GetSumValue; otherwise
            // GetSumValue receives null.
            if (!string.IsNullOrEmpty(packlevel))
            {
                var packProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), "PACK_ID");
                if (packProp != null)
                {
                    var packids = list.Select(s => Convert.ToString(packProp.GetValue(s))).Distinct().ToList();
                    packDetailList = repo.GetByQuery<pack_detail>(q => packids.Contains(q.PACK_ID) && q.PACK_LEVEL == packlevel).ToList();
                }
            }
            return CommonMethod.GetSumValue(list, valueField, packDetailList);
        }

        /// <summary>
        /// 按照指定列分组
        /// </summary>
        /// <param name="list"></param>
        /// <param name="gField"></param>
        /// <returns></returns>
        protected IEnumerable<IGrouping<string, T>> GroupList(List<T> list, string gField, string gFieldName, string timeFormat = null)
        {
            var del = new DefaultLambdaExpression<T>();
            var prop = ReflectionTool.GetPropertyInfoFromCache(type, gField);
            // A field that T lacks is resolved on the SKU entities instead, but a name ending in
            // _DATE is rejected outright rather than searched there.
            if (prop == null)
            {
                if (gField.EndsWith("_DATE"))
                    throw new BusinessException(string.Format(C.R("Processor_BillingPriceMethodGroup_000004"), type.Name, gField));
                var skuIdProp = ReflectionTool.GetPropertyInfoFromCache(type, "SKU_ID");
                if (skuIdProp == null)
                    throw new BusinessException(C.R(gFieldName) + C.R("Processor_BillingPriceMethodGroup_000005") + gField);
                // Reset on every call because the field may still hold the match from an earlier
                // level.
                skuTypeIndex = 0;
                while (skuTypeIndex < skuTypes.Length)
                {
                    prop = ReflectionTool.GetPropertyInfoFromCache(skuTypes[skuTypeIndex], gField);
                    if (prop != null)
                        break;
                    skuTypeIndex++;
                }
                if (prop == null)
                    throw new BusinessException(C.R(gFieldName) + C.R("Processor_BillingPriceMethodGroup_000005") + gField);
                var skuOwnerProp = ReflectionTool.GetPropertyInfoFromCache(type, "SKU_OWNER_ID");
                if (skuOwnerProp == null)
                    skuOwnerProp = ReflectionTool.GetPropertyInfoFromCache(type, "OWNER_ID");
                // The owner comes from the first row only, so every row is matched against that
                // one owner's SKU records; SKU_OWNER_ID wins over OWNER_ID when T has both.
                var skuOwnerId = Convert.ToString(skuOwnerProp.GetValue(list.First()));
                var skuIds = list.Select(n => Convert.ToString(skuIdProp.GetValue(n))).Distinct().ToList();
                var skuGroups = GetSkuGroup(prop, skuOwnerId, skuIds);
                var groupList = new List<IGrouping<string, T>>();
                del.Append(skuIdProp.Name);
                // Rows are bucketed by SKU_ID first, so that each SKU group can pull its rows by
                // ID instead of rescanning the list.
                var groupDict = list.GroupBy(del.GetExpression<string>().Compile()).ToDictionary(n => n.Key, n => n.ToList());
                // Each SKU group becomes one group of rows. If SKUs A and C hold value X and B
                // holds Y, the result is X with the rows of A and C, and Y with the rows of B;
                // rows whose SKU has no record for the owner land in no group.
                foreach (var group in skuGroups)
                {
                    var currentSkuIds = GetSkuIdsFromGroup(group);
                    var ids = groupDict.Keys.Where(n => currentSkuIds.Contains(n)).ToList();
                    var arr = new List<T>();
                    foreach (var id in ids)
                        arr.AddRange(groupDict[id]);
                    groupList.Add(new GroupingWrapper<string, T>(group.Key, arr));
                }
                return groupList;
            }
            // Only string, DateTime and decimal fields, nullable or not, can key a group; date and
            // decimal keys are turned into strings so that every level yields string keys.
            if (!Utility.IsString(prop.PropertyType) && !Utility.IsDateTime(prop.PropertyType) && !Utility.IsDecimal(prop.PropertyType))
                throw new BusinessException(C.R(gFieldName) + C.R("Processor_BillingPriceMethodGroup_000006"));
            del.Append(prop.Name);
            if (Utility.IsString(prop.PropertyType))
            {
                return list.GroupBy(del.GetExpression<string>().Compile());
            }
            else if (Utility.IsDateTime(prop.PropertyType))
            {
                // A null date or decimal key becomes a null group key, as with string fields.
                if (prop.PropertyType.IsGenericType)
                    return list.GroupBy(del.GetExpression<DateTime?>().Compile()).Select(n => new GroupingWrapper<string, T>(n.Key?.ToString(timeFormat), n.ToList()));
                else
                    return list.GroupBy(del.GetExpression<DateTime>().Compile()).Select(n => new GroupingWrapper<string, T>(n.Key.ToString(timeFormat), n.ToList()));
            }
            else if (Utility.IsDecimal(prop.PropertyType))
            {
                // Decimal keys are turned into text with the shared DecimalMaxStringFormat format.
                if (prop.PropertyType.IsGenericType)
                    return list.GroupBy(del.GetExpression<decimal?>().Compile()).Select(n => new GroupingWrapper<string, T>(n.Key?.ToString(SystemTypeSetting.DecimalMaxStringFormat), n.ToList()));
                else
                    return list.GroupBy(del.GetExpression<decimal>().Compile()).Select(n => new GroupingWrapper<string, T>(n.Key.ToString(SystemTypeSetting.DecimalMaxStringFormat), n.ToList()));
            }
            return list.GroupBy(del.GetExpression<string>().Compile());
        }
        /// <summary>
        /// Maps a group of SKU entities back to their SKU_IDs by casting to the type chosen by
        /// skuTypeIndex; an index outside 0 to 3 gives an empty list.
        /// </summary>
        private List<string> GetSkuIdsFromGroup(IGrouping<string, object> skuGroup)
        {
            switch (skuTypeIndex)
            {
                case 0:
                    return skuGroup.Select(n => (n as sku).SKU_ID).ToList();
                case 1:
                    return skuGroup.Select(n => (n as sku_alias).SKU_ID).ToList();
                case 2:
                    return skuGroup.Select(n => (n as sku_rule).SKU_ID).ToList();
                case 3:
                    return skuGroup.Select(n => (n as sku_udf).SKU_ID).ToList();
                default:
                    return new List<string>();
            }
        }
        /// <summary>
        /// Loads the matched entity's records for the owner and SKU IDs, then groups them by the
        /// grouping property read as a string. If no records are found, it throws naming the owner
        /// and SKU IDs; grouping errors are rethrown with the owner, IDs and field added to the
        /// message.
        /// </summary>
        private IEnumerable<IGrouping<string, object>> GetSkuGroup(PropertyInfo prop, string skuOwnerId, List<string> skuIds)
        {
            switch (skuTypeIndex)
            {
                case 0:
                    var skus = repo.GetByQuery<sku>(n => n.OWNER_ID == skuOwnerId && skuIds.Contains(n.SKU_ID)).ToList();
                    if (!skus.Any())
                        throw new Exception($"计费货品查询返回为空,货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())}");
                    var del = new DefaultLambdaExpression<sku>();
                    del.Append(prop.Name);
                    try
                    {
                        return skus.GroupBy(del.GetExpression<string>().Compile());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())},计费字段:{prop.Name},货品计费分组错误，错误信息：{ex.Message}");
                    }

                case 1:
                    var skuAliases = repo.GetByQuery<sku_alias>(n => n.OWNER_ID == skuOwnerId && skuIds.Contains(n.SKU_ID)).ToList();
                    if (!skuAliases.Any())
                        throw new Exception($"计费货品扩展查询返回为空,货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())}");
                    var alia_del = new DefaultLambdaExpression<sku_alias>();
                    alia_del.Append(prop.Name);
                    try
                    {
                        return skuAliases.GroupBy(alia_del.GetExpression<string>().Compile());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())},计费字段:{prop.Name},货品扩展计费分组错误，错误信息：{ex.Message}");
                    }
                case 2:
                    var skuRules = repo.GetByQuery<sku_rule>(n => n.OWNER_ID == skuOwnerId && skuIds.Contains(n.SKU_ID)).ToList();
                    if (!skuRules.Any())
                        throw new Exception($"计费货品规则查询返回为空,货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())}");
                    var rule_del = new DefaultLambdaExpression<sku_rule>();
                    rule_del.Append(prop.Name);
                    try
                    {
                        return skuRules.GroupBy(rule_del.GetExpression<string>().Compile());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())},计费字段:{prop.Name},货品规则计费分组错误，错误信息：{ex.Message}");
                    }
                case 3:
                    var skuUdfs = repo.GetByQuery<sku_udf>(n => n.OWNER_ID == skuOwnerId && skuIds.Contains(n.SKU_ID)).ToList();
                    if (!skuUdfs.Any())
                        throw new Exception($"计费货品自定义查询返回为空,货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())}");
                    var udf_del = new DefaultLambdaExpression<sku_udf>();
                    udf_del.Append(prop.Name);
                    try
                    {
                        return skuUdfs.GroupBy(udf_del.GetExpression<string>().Compile());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"货主：{skuOwnerId}，货品：{string.Join(",", skuIds.ToArray())},计费字段:{prop.Name},货品自定义计费分组错误，错误信息：{ex.Message}");
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// One grouping level: Type is both the key in the dictionary and the result property name,
        /// Field is read from T or the SKU entities, Name goes into error messages, and Format
        /// applies only to date keys.
        /// </summary>
        public class BillingPriceMethodGroupInfo
        {
            public string Type { get; set; }
            public string Field { get; set; }
            public string Name { get; set; }
            public string Format { get; set; }
        }
    }


}
