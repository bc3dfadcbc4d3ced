/*
 * Matches billing rate lines against the constraint values of a price-method group. Init resolves
 * the comma-separated constraint field names to properties and loads each rate's constraint
 * details from the repository. For each rate line it adds an equality on the first field for the
 * rate's group value, and stores one query whose fields are renamed to positional slots of a
 * private typed class. Match converts the group's five Constraint values into that typed class,
 * caching the result per group in dtoMap. It then keeps each rate whose time period and query both
 * accept the group. Init must run before any other member, and each Init replaces the state left
 * by the previous call.
 */
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.CommonEntity.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// The instance keeps state from Init to Match, so it serves the rates of one price method at a
    /// time.
    /// </summary>
    public class PriceMethodGroupMatchRateProcess
    {
        /// <summary>
        /// Used only in InitConstraint, to load constraints_detail rows for the rates'
        /// CONSTRAINT_IDs.
        /// </summary>
        private IConstraintsDetailRepository constraintsDetailRepository;

        //价格方案约束列表
        private List<PropertyInfo> constraintProps;
        /// <summary>
        /// Match walks these rates in list order, so the matched rates come back in the same order.
        /// </summary>
        private List<billing_rate_detail> rates;

        //是否全天30分钟段
        private bool isAllDayMinutePeriod;
        //价格方案是否有设置费率列表
        private bool hasSetRateConstraint;

        //是否匹配时间段
        private bool isMatchTimePeriod;

        //key=linId, value=QueryModel 主要用于 ruleset 的匹配
        private Dictionary<decimal, QueryModel> rateConstraints;

        //key=组合会话, value=PriceMethodGroupConstraintWithType
        private Dictionary<PriceMethodGroup, PriceMethodGroupConstraintWithType> dtoMap;
        public PriceMethodGroupMatchRateProcess(IConstraintsDetailRepository constraintsDetailRepository)
        {
            this.constraintsDetailRepository = constraintsDetailRepository;
        }
        /// <summary>
        /// 初始化费率匹配条件
        /// </summary>
        /// <param name="priceMethodModel"></param>
        /// <param name="rates"></param>
        /// <param name="isAllDayMinutePeriod"></param>
        public void Init(BillingPriceMethodDTO priceMethodModel, List<billing_rate_detail> rates, bool isAllDayMinutePeriod)
        {
            // Clearing first means a method without RATE_CONSTRAINT_FIELD does not inherit the
            // previous method's properties, queries or flags.
            Reset();

            this.rates = rates;

            // Cached DTOs depend on this method's constraint property types, so the cache is
            // rebuilt on every Init.
            dtoMap = new Dictionary<PriceMethodGroup, PriceMethodGroupConstraintWithType>();
            this.isAllDayMinutePeriod = isAllDayMinutePeriod;
            if (!string.IsNullOrEmpty(priceMethodModel.RATE_CONSTRAINT_FIELD))
            {
                InitProps(priceMethodModel);
                // InitConstraint must follow InitProps, because it reads constraintProps[0] and
                // maps condition fields to their positions in constraintProps.
                InitConstraint(rates);

                // Time-period matching is enabled only when rates carry constraint ids or some
                // field is non-string, a time-period field is set, and the rates are not all-day
                // minute periods.
                if (HasConstraintOrNonStringConstraintField)
                {
                    isMatchTimePeriod = !string.IsNullOrEmpty(priceMethodModel.TIME_PERIOD_FIELD) && !isAllDayMinutePeriod;
                }
            }
        }

        /// <summary>
        /// 约束列表第一个
        /// </summary>
        public string FirstConstraintFieldName
        {
            // Valid only after Init with a non-empty constraint field list; otherwise
            // constraintProps is null.
            get { return constraintProps[0].Name; }
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            constraintProps = null;
            rateConstraints = null;
            hasSetRateConstraint = false;
            isMatchTimePeriod = false;
        }
        private void InitConstraint(List<billing_rate_detail> rates)
        {
            rateConstraints = new Dictionary<decimal, QueryModel>();

            // The ids are made distinct so that a single repository query fetches the details for
            // all rates.
            var constraintIds = rates.Where(n => !string.IsNullOrEmpty(n.CONSTRAINT_ID)).Select(n => n.CONSTRAINT_ID).Distinct().ToList();

            Dictionary<string, List<constraints_detail>> constraintDictionary = null;
            if (constraintIds.Count > 0)
            {
                hasSetRateConstraint = true;
                // Details are grouped per CONSTRAINT_ID, and the sequences returned by
                // AdjustSpecailOp for each detail are flattened into one list.
                constraintDictionary = constraintsDetailRepository
                    .GetByQuery(n => constraintIds.Contains(n.CONSTRAINT_ID)).GroupBy(n => n.CONSTRAINT_ID)
                    .ToDictionary(n => n.Key, n => n.SelectMany(m => m.AdjustSpecailOp()).ToList());
            }

            foreach (var rate in rates)
            {
                // The shared list is copied so that the group-value condition added below does not
                // leak into other rates that have the same CONSTRAINT_ID.
                var constraints = !string.IsNullOrEmpty(rate.CONSTRAINT_ID) && constraintDictionary.ContainsKey(rate.CONSTRAINT_ID) ? new List<constraints_detail>(constraintDictionary[rate.CONSTRAINT_ID]) : new List<constraints_detail>();

                // For example, GROUP_VALUE_ID "A" adds the condition first-field == "A".
                if (!string.IsNullOrEmpty(rate.GROUP_VALUE_ID))
                {
                    constraints.Add(new constraints_detail
                    {
                        TABLE_FIELD = constraintProps[0].Name,
                        OPERATOR = "==",
                        VALUE = rate.GROUP_VALUE_ID
                    });
                }
                // Dictionary.Add throws on a duplicate key, so LINE_IDs must be unique. A rate
                // with neither a constraint id nor a group value gets a query with no items.
                rateConstraints.Add(rate.LINE_ID, ConvertPriceMethodGroupCondition(constraints.ToRuleSetValue(false).ToSearchQuery()));

            }
        }
        private void InitProps(BillingPriceMethodDTO priceMethodModel)
        {
            // Candidate types are searched in order, value table type first and SkuEditDTO second;
            // the first type that has the property wins.
            List<Type> types = new List<Type>();

            Type type = DDLHelper.GetType(priceMethodModel.VALUE_TABLE);
            if (type != null)
            {
                types.Add(type);
            }

            types.Add(typeof(SkuEditDTO));

            // Names are not trimmed, and GetProperty is case-sensitive, so each name must match a
            // property name exactly.
            var constraints = priceMethodModel.RATE_CONSTRAINT_FIELD.Split(',');

            constraintProps = new List<PropertyInfo>();
            foreach (var constraint in constraints)
            {
                foreach (var t in types)
                {
                    var constraintProp = t.GetProperty(constraint);
                    if (constraintProp != null)
                    {
                        constraintProps.Add(constraintProp);
                        break;
                    }
                }
            }
            // A name found on neither type leaves the count short. For example, "A,B" with B
            // missing throws an error listing B.
            if (constraintProps.Count != constraints.Length)
            {
                throw new BusinessException("找不到字段对应的类型"
                    + constraints.Except(constraintProps.Select(n => n.Name)).ToList().Plain());
            }
        }
        /// <summary>
        /// 判断是否有规则表达式或者约束不为字符型，若字段为数据或者日期，则必须有约束表达式
        /// </summary>
        public bool HasConstraintOrNonStringConstraintField
        {
            get
            {
                if (!hasSetRateConstraint)
                {
                    if (constraintProps != null)
                    {
                        // With no rate constraint ids, the result is true only if some field is
                        // non-string (for example, a date or decimal field).
                        return constraintProps.Any(n => !Utility.IsString(n.PropertyType));
                    }
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 精准匹配方案组合会话的费率信息
        /// </summary>
        /// <param name="priceMethodGroup"></param>
        /// <returns></returns>
        public List<billing_rate_detail> ExactMatch(PriceMethodGroup priceMethodGroup)
        {
            return Match(priceMethodGroup, true);
        }

        /// <summary>
        /// 匹配方案组合会话的费率信息
        /// </summary>
        /// <param name="priceMethodGroup"></param>
        /// <returns></returns>
        public List<billing_rate_detail> Match(PriceMethodGroup priceMethodGroup)
        {
            return Match(priceMethodGroup, false);
        }

        /// <summary>
        /// 匹配方案组合会话的费率信息
        /// </summary>
        /// <param name="priceMethodGroup"></param>
        /// <param name="isExactMatch">是否精准匹配</param> 
        /// <returns></returns>
        public List<billing_rate_detail> Match(PriceMethodGroup priceMethodGroup, bool isExactMatch)
        {
            List<billing_rate_detail> matchedRates = new List<billing_rate_detail>();

            var priceMethodGroupDTO = GetMapDTO(priceMethodGroup);

            List<PriceMethodGroupConstraintWithType> constraints = new List<PriceMethodGroupConstraintWithType>();
            foreach (var rate in rates)
            {
                // The query was built in InitConstraint under this rate's LINE_ID.
                var condition = rateConstraints[rate.LINE_ID];

                //精准匹配的话跳过没有时间段或没有约束条件的行
                if (isExactMatch && (isMatchTimePeriod && string.IsNullOrEmpty(rate.TIME_PERIOD) || condition.Items.Count == 0))
                {
                    continue;
                }
                //匹配时间段的值
                if (isMatchTimePeriod && !string.IsNullOrEmpty(rate.TIME_PERIOD))
                {
                    if (priceMethodGroup.TimePeriod != rate.TIME_PERIOD)
                    {
                        continue;
                    }
                }
                if (condition.Items.Count > 0)
                {
                    // The group's DTO is wrapped in a one-element list so the dynamic Where can
                    // evaluate this rate's query against it; an empty result rejects the rate.
                    constraints.Clear();
                    constraints.Add(priceMethodGroupDTO);
                    if (constraints.AsQueryable().Where(rateConstraints[rate.LINE_ID]).Count() == 0)
                    {
                        continue;
                    }
                }
                matchedRates.Add(rate);
            }
            return matchedRates;
        }

        /// <summary>
        /// 修改属性为约束属性
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        private QueryModel ConvertPriceMethodGroupCondition(QueryModel queryModel)
        {
            return new QueryModel()
            {
                Items = queryModel.Items.Select(n =>
                {
                    //找到关键属性对应序号PriceMethodGroupConstraintWithType类型中的属性名
                    int index = constraintProps.FindIndex(m => m.Name == n.Field);
                    return new ConditionItem()
                    {
                        OrGroup = n.OrGroup,
                        Field = GetConstraintName(index),
                        Method = n.Method,
                        Value = n.Value,
                        Prefix = n.Prefix,
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// 根据序号获取 PriceMethodGroupConstraintWithType 约束属性名称
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string GetConstraintName(int index)
        {
            // Index 0 gives "Constraint". Index 1 on a DateTime property gives "Constraint2Date".
            // Index 2 on a decimal property gives "Constraint3Num".
            string constraintName = "Constraint";
            if (index > 0)
                constraintName += (index + 1).ToString();
            PropertyInfo prop = constraintProps[index];
            if (Utility.IsDateTime(prop.PropertyType))
                constraintName += "Date";
            else if (Utility.IsDecimal(prop.PropertyType))
                constraintName += "Num";
            return constraintName;
        }

        /// <summary>
        /// 获取价格组合会话映射转为匹配的DTO
        /// </summary>
        /// <param name="priceMethodGroup"></param>
        /// <returns></returns>
        private PriceMethodGroupConstraintWithType GetMapDTO(PriceMethodGroup priceMethodGroup)
        {
            // Caching lets repeated Match calls for the same group key reuse a single reflective
            // conversion.
            if (!dtoMap.ContainsKey(priceMethodGroup))
            {
                var result = new PriceMethodGroupConstraintWithType();
                // Five slots are read, Constraint through Constraint5, matching the five positions
                // on PriceMethodGroupConstraintWithType.
                for (int i = 0; i < 5; i++)
                {
                    string propName = "Constraint";
                    if (i > 0)
                        propName += (i + 1).ToString();

                    var constraint = typeof(PriceMethodGroup).GetProperty(propName)
                        .GetValue(priceMethodGroup);
                    if (constraint != null)
                    {
                        // Null or empty values leave the slot unset, so conditions on that slot
                        // compare against null.
                        var strValue = Convert.ToString(constraint);
                        if (strValue != string.Empty)
                        {
                            // Slot i uses the i-th field of RATE_CONSTRAINT_FIELD, so the group's
                            // values must follow the same field order.
                            PropertyInfo prop = constraintProps[i];
                            string constrinatPropName = GetConstraintName(i);
                            var dtoProp = typeof(PriceMethodGroupConstraintWithType).GetProperty(constrinatPropName);
                            if (dtoProp == null)
                            {
                                throw new BusinessException(propName + "找不到对应的类型[" + prop.PropertyType.Name + "]");
                            }
                            // The value is converted to the slot's type. For example, "12.5" in
                            // Constraint2 with a decimal second field is stored as 12.5m in
                            // Constraint2Num. Text that cannot be converted makes Convert throw.
                            if (Utility.IsDecimal(dtoProp.PropertyType))
                            {
                                dtoProp.SetValue(result, Convert.ToDecimal(strValue));
                            }
                            else if (Utility.IsDateTime(dtoProp.PropertyType))
                            {
                                dtoProp.SetValue(result, Convert.ToDateTime(strValue));
                            }
                            else
                            {
                                dtoProp.SetValue(result, strValue);
                            }
                        }
                    }
                }
                dtoMap.Add(priceMethodGroup, result);

            }
            return dtoMap[priceMethodGroup];
        }
        /// <summary>
        /// 价格方案组合会话约束专用对象
        /// </summary>
        private class PriceMethodGroupConstraintWithType
        {
            public string Constraint { get; set; }
            public DateTime? ConstraintDate { get; set; }
            public decimal? ConstraintNum { get; set; }

            public string Constraint2 { get; set; }
            public DateTime? Constraint2Date { get; set; }
            public decimal? Constraint2Num { get; set; }

            public string Constraint3 { get; set; }
            public DateTime? Constraint3Date { get; set; }
            public decimal? Constraint3Num { get; set; }

            public string Constraint4 { get; set; }
            public DateTime? Constraint4Date { get; set; }
            public decimal? Constraint4Num { get; set; }

            public string Constraint5 { get; set; }
            public DateTime? Constraint5Date { get; set; }
            public decimal? Constraint5Num { get; set; }
        }
    }
}
