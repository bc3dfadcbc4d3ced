/*
 * Builds the where and sort clauses for an inventory query from one InvConditionOption.
 * SetConditions clears the two condition lists, resolves condition objects from the work context
 * for the rotation rule, the allocate strategy and the inventory key or lot, and adds each to the
 * where list, the sort list or both. GetWhere and GetSort then ask each stored condition for its
 * text and join the pieces through RepositoryConditionUtil. The lists stay null until
 * SetConditions runs, so it must be called first; each later call replaces the earlier conditions.
 */
using Quantum.Framework;
using Quantum.Framework.DI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    public class InvConditionOption
    {
        /// <summary>
        /// 是否需要添加数据字段
        /// </summary>
        public bool? HAS_AVAILABLE_QTY_FIELD
        {
            get;
            set;
        }

        /// <summary>
        /// 是否需要添加表名前缀
        /// </summary>
        public bool? NEED_TABLE_NAME
        {
            get;
            set;
        }
        /// <summary>
        /// 库存旅行ID
        /// </summary>
        public String ROTATION_RULE_ID
        {
            get;
            set;
        }

        /// <summary>
        /// 策略id
        /// </summary>
        public string ALLOCATE_STRATEGY_ID
        {
            get;
            set;
        }

        /// <summary>
        /// 库存标识
        /// </summary>
        public InvKey INV_KEY
        {
            get;
            set;
        }

        /// <summary>
        /// 批次条件
        /// </summary>
        public LotAttributeDTO LOT
        {
            get;
            set;
        }

        /// <summary>
        /// 属性和表的对应关系
        /// </summary>
        public Dictionary<string, string> PROPERY_TABLE_NAME_MAP
        {
            get;
            set;
        }

        /// <summary>
        /// 属性和表名，表中特定字段的对应关系
        /// </summary>
        public Dictionary<string, List<string>> SPECIFY_PROP_TABLE_NAME_MAP
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds state between calls: the lists filled by SetConditions are the ones read by GetWhere
    /// and GetSort.
    /// </summary>
    public class InvConditionManager
    {
        /// <summary>
        /// 执行上下文
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 条件集合
        /// </summary>
        private List<IRepoWhere> whereConditions;

        /// <summary>
        /// 排序集合
        /// </summary>
        private List<IRepoSort> sortConditions;

        public InvConditionManager(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 设置库存查询条件
        /// </summary>
        /// <param name="option">库存查询配置</param>
        public void SetConditions(InvConditionOption option)
        {
            // Reset runs before the null check, so a null option still leaves two empty lists and
            // GetWhere and GetSort do not throw afterwards.
            Reset();
            if (option == null)
            {
                return;
            }

            //库存旅行规则
            if (!String.IsNullOrEmpty(option.ROTATION_RULE_ID))
            {
                //库存旅行规则，where条件
                RotationRuleRepositoryCondition rotateRuleCondition = unity.Resolve<RotationRuleRepositoryCondition>();
                // Only an explicit false drops the table prefix; null or true keeps the
                // condition's default.
                if (option.NEED_TABLE_NAME != null)
                {
                    if (!option.NEED_TABLE_NAME.Value)
                    {
                        rotateRuleCondition.IgnoreTableName();
                    }
                }
                // A null HAS_AVAILABLE_QTY_FIELD is treated as true.
                if (option.HAS_AVAILABLE_QTY_FIELD != null)
                {
                    rotateRuleCondition.SetRuleId(option.ROTATION_RULE_ID, option.HAS_AVAILABLE_QTY_FIELD.Value);
                }
                else
                {
                    // The rotation rule condition is added only to the sort list, never to the
                    // where list.
                    rotateRuleCondition.SetRuleId(option.ROTATION_RULE_ID, true);
                }
                //添加排序条件
                sortConditions.Add(rotateRuleCondition);
            }

            //策略条件
            if (!String.IsNullOrEmpty(option.ALLOCATE_STRATEGY_ID))
            {
                // Unlike the rotation rule, the strategy condition is added to both the where and
                // the sort lists.
                AllocateStrategyRepositoryCondition allocateStrategyCont = unity.Resolve<AllocateStrategyRepositoryCondition>();
                allocateStrategyCont.SetRuleId(option.ALLOCATE_STRATEGY_ID);
                //添加where条件
                whereConditions.Add(allocateStrategyCont);
                //添加排序条件
                sortConditions.Add(allocateStrategyCont);
            }

            //库存表条件
            List<Object> invQueryObjects = new List<object>(2);
            // INV_KEY is added before LOT, so the query objects keep that order, and the lot
            // condition is skipped when both are null.
            if (option.INV_KEY != null)
            {
                invQueryObjects.Add(option.INV_KEY);
            }
            if (option.LOT != null)
            {
                invQueryObjects.Add(option.LOT);
            }
            if (invQueryObjects.Count > 0)
            {
                DynamicObjectRepositoryCondition objectCondition = unity.Resolve<DynamicObjectRepositoryCondition>();
                // Stays null when neither map is given, and null is then what
                // SetObjectsTableNameMap receives.
                Dictionary<object, DynamicObjectRepositoryOption> objMap = null;
                if (option.PROPERY_TABLE_NAME_MAP != null)
                {
                    objMap = new Dictionary<object, DynamicObjectRepositoryOption>();
                    foreach (KeyValuePair<String, String> item in option.PROPERY_TABLE_NAME_MAP)
                    {
                        // Each map key is looked up as a property name on the option itself; a key
                        // that names no property, or a property whose value is null, is skipped.
                        System.Reflection.PropertyInfo pro = option.GetType().GetProperty(item.Key);
                        if (pro != null)
                        {
                            Object objVal = (Object)pro.GetValue(option);
                            if (objVal != null)
                            {
                                // The dictionary is keyed by the property's value, not its name,
                                // so the INV_KEY or LOT object itself maps to the table. If two
                                // listed properties hold values the dictionary counts as equal,
                                // Add throws.
                                objMap.Add(objVal, new DynamicObjectRepositoryOption { TableName = item.Value });
                            }
                        }
                    }
                }
                if (option.SPECIFY_PROP_TABLE_NAME_MAP != null)
                {
                    if (objMap == null)
                    {
                        objMap = new Dictionary<object, DynamicObjectRepositoryOption>();
                    }
                    foreach (KeyValuePair<String, List<String>> item in option.SPECIFY_PROP_TABLE_NAME_MAP)
                    {
                        System.Reflection.PropertyInfo pro = option.GetType().GetProperty(item.Key);
                        if (pro != null)
                        {
                            Object objVal = (Object)pro.GetValue(option);
                            if (objVal != null)
                            {
                                // Reuses an entry made from PROPERY_TABLE_NAME_MAP. For example,
                                // {"LOT": "T_LOT"} followed by {"LOT": ["A","B"]} gives one entry
                                // for the LOT object with TableName T_LOT and SpecifyFields A and
                                // B.
                                if (!objMap.ContainsKey(objVal))
                                {
                                    objMap.Add(objVal, new DynamicObjectRepositoryOption());
                                }
                                // Assigns rather than appends, so a later entry for the same value
                                // replaces the field list.
                                objMap[objVal].SpecifyFields = item.Value;
                            }
                        }
                    }
                }
                objectCondition.SetObjectsTableNameMap(objMap);
                // The table map is set before the objects, and both go into a single where
                // condition.
                objectCondition.SetObjects(invQueryObjects);
                whereConditions.Add(objectCondition);
            }
        }

        /// <summary>
        /// 重置条件
        /// </summary>
        private void Reset()
        {
            whereConditions = new List<IRepoWhere>();
            sortConditions = new List<IRepoSort>();
        }

        /// <summary>
        /// 获取筛选项
        /// </summary>
        /// <returns></returns>
        public String GetWhere()
        {
            // Null only if SetConditions was never called on this instance.
            if (whereConditions == null)
            {
                throw new ArgumentNullException("whereConditions");
            }
            List<String> whereStrList = new List<String>();
            foreach (var iCondition in whereConditions)
            {
                // One string per condition, kept in the order the conditions were added in
                // SetConditions.
                whereStrList.Add(iCondition.GetWhere());
            }
            return RepositoryConditionUtil.UnionWhere(whereStrList);
        }

        /// <summary>
        /// 获取排序项
        /// </summary>
        /// <returns></returns>
        public String GetSort()
        {
            // Null only if SetConditions was never called on this instance.
            if (sortConditions == null)
            {
                throw new ArgumentNullException("sortConditions");
            }
            List<String> sortStrList = new List<String>();
            foreach (var iCondition in sortConditions)
            {
                // The order here matches the order of adding, rotation rule before strategy, and
                // that order passes on to UnionSort.
                sortStrList.Add(iCondition.GetSort());
            }
            return RepositoryConditionUtil.UnionSort(sortStrList);
        }
    }
}
