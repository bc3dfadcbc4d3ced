/*
 * Finds the data-default rule settings that apply to one owner and one kind of document, then
 * writes those defaults onto an object. Init resolves the owner's active rule and the constraint
 * type. Subclasses then store each table's data through SetConditionProcessorData under a table
 * name taken from conditionProcessorTableMap. GetDefaultSetting keeps the active rule lines for
 * this Type and tests each constrained line against all stored data, merged into one dynamic
 * object. It returns the settings of the lines that pass. SetDataDefault applies them in two
 * passes: lines flagged IS_SET_DEFAULT_VALUE go through CommonMethod with fromDatas, and the rest
 * copy fields from source objects.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.CSharp.RuntimeBinder;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public abstract class DataDefaultRuleAbstractProcessor
    {
        /// <summary>
        /// Kept after construction because IsMatch builds a new ConditionProcessor from it on every
        /// call.
        /// </summary>
        private IWmsWorkContext unity;
        protected CrudRepositoryBase crud;
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Last owner passed to Init, so that a repeated Init for the same owner can return early.
        /// </summary>
        private string ownerId;
        /// <summary>
        /// Stays null unless the owner has a rule id whose rule exists and is active; HasSetting
        /// reads only this field.
        /// </summary>
        private string ruleId;
        private string constraintType;
        #region 供DataDefaultRuleDetail的Table属性为SQL字段配置提供数据
        /// <summary>
        /// Table name to type; entries added by the subclass in InitConditionProcessorTableMap take
        /// priority over the names derived from the DTOs.
        /// </summary>
        private readonly Dictionary<string, Type> conditionProcessorTableMap;
        /// <summary>
        /// Stays null until the first SetConditionProcessorData call; FlatData then returns null,
        /// so IsMatch fails every constrained line.
        /// </summary>
        protected Dictionary<string, object> conditionProcessorData;
        private readonly IEnumerable<string> currentTableNames;
        #endregion
        #region 供SetDataDefault方法使用
        /// <summary>
        /// Passed to CommonMethod.SetDataDefault in the IS_SET_DEFAULT_VALUE pass; subclasses add
        /// to it in their setters.
        /// </summary>
        protected Dictionary<Type, object> fromDatas;
        #endregion
        #region 缓存辅表数据
        protected CacheDataDefaultRuleRelatedData cacheDataDefaultRule;
        protected CacheConstraintsRelatedData cacheConstraints;
        #endregion

        protected DataDefaultRuleAbstractProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.crud = unity.Resolve<CrudRepositoryBase>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.cacheDataDefaultRule = unity.Resolve<CacheDataDefaultRuleRelatedData>();
            this.cacheConstraints = unity.Resolve<CacheConstraintsRelatedData>();
            this.fromDatas = new Dictionary<Type, object>();
            this.conditionProcessorTableMap = new Dictionary<string, Type>();
            // Called before the DTO loop so that a subclass registration wins when a derived name
            // is the same; the loop skips keys that already exist.
            InitConditionProcessorTableMap();
            // Tables not registered by the subclass map to their edit DTOs by name, e.g.
            // RECEIPT_DETAIL to ReceiptDetailEditDTO.
            foreach (var dtoType in typeof(ReceiptDetailEditDTO).Assembly.GetTypes().Where(n => n.Namespace == typeof(ReceiptDetailEditDTO).Namespace && n.Name.EndsWith("EditDTO")))
            {
                // Example: ShippingOrderDetailEditDTO loses "EditDTO", leaving
                // ShippingOrderDetail. The regex puts "_" before each capital that follows a
                // lowercase letter or digit, giving Shipping_Order_Detail, which becomes
                // SHIPPING_ORDER_DETAIL.
                var tableName = System.Text.RegularExpressions.Regex.Replace(dtoType.Name.Substring(0, dtoType.Name.Length - "EditDTO".Length), "(?<=[a-z0-9])([A-Z])", "_$1").ToUpper();
                if (!conditionProcessorTableMap.ContainsKey(tableName))
                {
                    conditionProcessorTableMap.Add(tableName, dtoType);
                }
            }
            // The virtual CurrentTableNames is read once here; IsCurrentData uses this value from
            // then on.
            this.currentTableNames = CurrentTableNames;
        }

        #region 设置用于SQL片段处理的数据集
        /// <summary>
        /// Compared with ORDER_TYPE_SC to select the rule lines that belong to this processor.
        /// </summary>
        protected abstract string Type { get; }

        /// <summary>
        /// Stores one table's data for condition matching. Null is ignored, so data already stored
        /// stays. A second call for the same table replaces the first.
        /// </summary>
        protected void SetConditionProcessorData<T>(T data)
        {
            if (data == null) return;
            // Looks up the compile-time type T, not the runtime type, and needs an exact type
            // match; an unmapped type raises ArgumentException.
            var tableName = conditionProcessorTableMap.FirstOrDefault(n => n.Value == typeof(T)).Key;
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException(C.R("Processor_DataDefaultRule_000001") + typeof(T).Name);
            }
            if (conditionProcessorData == null) conditionProcessorData = new Dictionary<string, object>();
            if (!conditionProcessorData.ContainsKey(tableName)) conditionProcessorData.Add(tableName, null);
            conditionProcessorData[tableName] = data;
        }

        /// <summary>
        /// 单据类型决定了规则配置能够使用那些表的字段，子类用于初始化conditionProcessorTableMap数据
        /// </summary>
        protected virtual void InitConditionProcessorTableMap()
        {
        }

        /// <summary>
        /// Uses Add, so registering the same table name twice throws.
        /// </summary>
        protected void RegisterConditionProcessorTableMap(string tableName, Type type)
        {
            conditionProcessorTableMap.Add(tableName, type);
        }
        #endregion

        #region 供外部调用，优先级处理。
        /// <summary>
        /// 请在调用任何方法之前首先调用Init方法，用于初始化数据间处理优先级
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="constraintType">用于区分不同内建规则集(HGS/OMS等)的字段，避免默认字段应用失控</param>
        public void Init(string ownerId, string constraintType = null)
        {
            #region 优先级的判断。在外部调用时，规则命中是会出现为null，导致无法正常返回结果，所以这里新增为null的处理

            // Repeating Init for the same owner keeps the earlier rule and constraint type, even
            // if a different constraintType is passed.
            if (!string.IsNullOrEmpty(this.ownerId))
            {
                if (this.ownerId == ownerId) return;
            }

            #endregion



            this.ownerId = ownerId;
          

            #region 直接从Owner里面获取默认规则ID
            var owner = ownerInfo.GetOwner(ownerId, false);
            // An unknown owner clears ruleId and the constraint type, so HasSetting becomes false.
            if (owner == null)
            {
                this.ruleId = null;
                this.constraintType = null;
                return;
            }
            this.ruleId = owner.DATA_DEFAULT_RULE_ID;
            #endregion

            if (!string.IsNullOrEmpty(this.ruleId))
            {
                // Registers the rule id with the cache before reading the rule from it; the
                // database is read only when the cache returns no rule.
                cacheDataDefaultRule?.Register(ruleId);
                var rule = cacheDataDefaultRule.GetDataDefaultRule();
                if (rule == null)
                {
                    rule = crud.GetByID<data_default_rule>(ruleId);
                }
                // A missing or inactive rule clears ruleId, so GetDefaultSetting returns an empty
                // list.
                if (rule == null || rule.IS_ACTIVE != "Y")
                {
                    this.ruleId = null;
                }
            }
            // Null or empty means GetDefaultSetting keeps only constraints that have no
            // CONSTRAINT_TYPE.
            this.constraintType = null;
            if (!string.IsNullOrEmpty(constraintType))
            {
                this.constraintType = constraintType;
            }
        }

        /// <summary>
        /// 用于检测是否设置默认规则
        /// </summary>
        public bool HasSetting
        {
            get
            {
                return !string.IsNullOrEmpty(this.ruleId);
            }
        }

        /// <summary>
        /// 取出给定单据类型的默认值设定
        /// </summary>
        /// <returns></returns>
        public List<data_default_rule_setting> GetDefaultSetting()
        {
            if (string.IsNullOrEmpty(this.ruleId)) return new List<data_default_rule_setting>();
            #region 按单据类型-规则ID过滤数据
            // Details come from the cache; the database is queried by ruleId only when the cache
            // returns null or nothing.
            var ruleDetailList = cacheDataDefaultRule?.GetDataDefaultRuleDetails();
            if (ruleDetailList == null || !ruleDetailList.Any())
            {
                ruleDetailList = crud.GetByQuery<data_default_rule_detail>(n => n.DATA_DEFAULT_RULE_ID == this.ruleId);
            }
            // Keeps the active details whose ORDER_TYPE_SC equals this processor's Type.
            ruleDetailList = ruleDetailList.Where(n => n.IS_ACTIVE == "Y" && n.ORDER_TYPE_SC == this.Type).ToList();
            #endregion

            if (ruleDetailList.Count == 0) return new List<data_default_rule_setting>();

            #region 按约束ID查询所有约束，再按约束类型过滤数据
            var constraintIds = ruleDetailList.Select(n => n.CONSTRAINT_ID).Distinct().RemoveNull().ToArray();


            var constraintsList = new List<constraints>();
            var constraintsDetailList = new List<constraints_detail>();
            // Fill may fill both lists from the cache; constraints and details fall back to the
            // database separately.
            cacheConstraints?.Fill(constraintIds.ToList(), constraintsList, constraintsDetailList);
            //查找出来的数据为空或者没有，才会重新查询
            if (constraintsList == null || !constraintsList.Any())
            {
                constraintsList = crud.GetByQuery<constraints>(n => constraintIds.Contains(n.CONSTRAINT_ID));
            }
            constraintsList = constraintsList.Where(n => n.IS_ACTIVE == "Y").ToList();
            // Example: constraintType "HGS" keeps only constraints typed HGS. With no
            // constraintType, untyped constraints are kept and HGS ones are dropped.
            if (string.IsNullOrEmpty(this.constraintType))
            {
                constraintsList = constraintsList.Where(n => string.IsNullOrEmpty(n.CONSTRAINT_TYPE)).ToList();
            }
            else
            {
                constraintsList = constraintsList.Where(n => n.CONSTRAINT_TYPE == this.constraintType).ToList();
            }
            List<decimal> linesId = null;
            // When no constraint survives, only lines with an empty CONSTRAINT_ID apply; if there
            // are none, the list passed on is empty and the result is empty.
            if (constraintsList.Count == 0)
            {
                linesId = ruleDetailList.Where(n => string.IsNullOrEmpty(n.CONSTRAINT_ID)).Select(n => n.LINE_ID).ToList();
                return GetDataDefaultRuleSetting(linesId);
            }
            // Narrows the ids to the constraints that survived, so details of dropped constraints
            // are neither queried nor kept.
            if (constraintsList.Count != constraintIds.Length)
            {
                constraintIds = constraintsList.Select(n => n.CONSTRAINT_ID).ToArray();
            }
            #endregion

            #region 按约束ID查询约束明细
            // Details are limited to the surviving constraints and are then matched by the rule
            // line's own CONSTRAINT_ID.
            if (constraintsDetailList == null || !constraintsDetailList.Any())
            {
                constraintsDetailList = crud.GetByQuery<constraints_detail>(n => constraintIds.Contains(n.CONSTRAINT_ID));
            }
            constraintsDetailList = constraintsDetailList.Where(n => constraintIds.Contains(n.CONSTRAINT_ID)).ToList();
            #endregion


            #region 检测约束条件所允许的值域，并过滤出满足约束条件的数据
            linesId = new List<decimal>();
            // Lines without a constraint are always taken. A constrained line is taken only if its
            // constraint has details, all of them use allowed tables, and the stored data
            // satisfies them. A line whose constraint was dropped has no details left and is
            // skipped.
            foreach (var ruleDetail in ruleDetailList)
            {
                if (!string.IsNullOrEmpty(ruleDetail.CONSTRAINT_ID))
                {
                    var constraintDetailInRules = constraintsDetailList.Where(n => n.CONSTRAINT_ID == ruleDetail.CONSTRAINT_ID).ToList();
                    if (constraintDetailInRules.Count == 0) continue;
                    CheckConstraintsTableNames(constraintDetailInRules);
                    if (!IsMatch(ruleDetail, constraintDetailInRules)) continue;
                }
                linesId.Add(ruleDetail.LINE_ID);
            }

            #endregion

            if (linesId.Count > 0)
            {
                return GetDataDefaultRuleSetting(linesId);
            }
            return new List<data_default_rule_setting>();
        }

        /// <summary>
        /// Settings come from the cache, or from the database by ruleId; only those of the given
        /// lines are kept, sorted by TABLE_NAME.
        /// </summary>
        private List<data_default_rule_setting> GetDataDefaultRuleSetting(List<decimal> lineIds)
        {
            #region 取得默认值设定，并过滤出匹配到的那些设定

            var settingList = cacheDataDefaultRule?.GetDataDefaultRuleSettings();
            if (settingList == null || !settingList.Any())
            {
                settingList = crud.GetByQuery<data_default_rule_setting>(n => n.DATA_DEFAULT_RULE_ID == this.ruleId);
            }
            settingList = settingList.Where(n => lineIds.Contains(n.LINE_ID)).OrderBy(n => n.TABLE_NAME).ToList();
            #endregion
            return settingList;
        }

        /// <summary>
        /// 检测约束内的表定义是否合法
        /// </summary>
        /// <param name="constrations"></param>
        protected void CheckConstraintsTableNames(List<constraints_detail> constrations)
        {
            // Checked only when the subclass lists allowed tables. One detail on another table
            // raises a BusinessException naming the offending constraint ids and the localized
            // allowed table names.
            if (this.ConstraintsTableNames != null && this.ConstraintsTableNames.Count > 0)
            {
                var incorrectConstrationIds = constrations.Where(n => !this.ConstraintsTableNames.Contains(n.TABLE_NAME_SC)).Select(n => n.CONSTRAINT_ID).Distinct().ToList();
                if (incorrectConstrationIds.Count > 0)
                {
                    throw new BusinessException(string.Format(C.R("Processor_DataDefaultRule_000002"), C.R("CONSTRAINT_ID"),
                        string.Join(",", incorrectConstrationIds), string.Join(",", ConstraintsTableNames.Select(n => C.R(n)))));
                }
            }
        }
        protected abstract List<string> ConstraintsTableNames { get; }

        protected virtual IEnumerable<string> CurrentTableNames => new string[] { };

        /// <summary>
        /// 检测是否满足制定的规则，之所以不用getDataDefaultRuleDetail上的ExtraWhere，是因为一要区分类型，二要存储constraintId等数据
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <param name="constraintDetailInRules"></param>
        /// <returns>true 满足，false 不满足</returns>
        protected bool IsMatch(data_default_rule_detail ruleDetail, List<constraints_detail> constraintDetailInRules)
        {
            // The merged data is wrapped as a one-item list with IsDirectDTO set. Each constraint
            // detail becomes a condition sorted by its LINE_ID, and CONDITIONS fills both Group
            // and Logic.
            var data = FlatData();
            if (data == null) return false;
            var processorData = new List<object>();
            processorData.Add(data);
            var processor = new ConditionProcessor<object>(unity) { IsDirectDTO = true };
            processor.SetData(processorData);
            var conditionSetting = constraintDetailInRules.Select(n => new ConditionSetting()
            {
                SortId = Convert.ToInt32(n.LINE_ID),
                Table = n.TABLE_NAME_SC,
                Field = n.TABLE_FIELD,
                Op = n.OPERATOR,
                Val = n.VALUE,
                Group = n.CONDITIONS,
                Logic = n.CONDITIONS,
            }).ToList();
            processor.Init(conditionSetting);
            return processor.IsSatisfyCondition();
        }
        /// <summary>
        /// dynamic比反射快很多
        /// </summary>
        /// <returns></returns>
        private dynamic FlatData()
        {
            // Merges the properties of every stored table object into one ExpandoObject by bare
            // property name. When two tables share a name such as an order id, the table
            // enumerated first supplies the value.
            if (conditionProcessorData == null) return null;
            dynamic dynamicData = new ExpandoObject();
            var dynamicDataDict = (IDictionary<string, object>)dynamicData;
            foreach (var tableType in conditionProcessorData)
            {
                // The property list comes from the table's mapped type, and its values are read
                // from the stored object.
                var pInfos = ReflectionTool.GetPropertyInfosFromCache(conditionProcessorTableMap[tableType.Key]);
                foreach (var pInfo in pInfos)
                {
                    if (!dynamicDataDict.ContainsKey(pInfo.Name))
                    {
                        dynamicDataDict.Add(pInfo.Name, pInfo.GetValue(tableType.Value));
                    }
                }
            }
            return dynamicData;
        }
        #endregion

        #region 供外部调用，用于对具体的属性赋默认值

        public virtual void SetDataDefault<T>(T item) where T : class, new()
        {
            // Settings are recomputed from the current stored data on each call.
            SetDataDefault<T>(item, GetDefaultSetting());
        }

        /// <summary>
        /// 设置默认值，直接赋值具体的属性；IS_SET_DEFAULT_VALUE为每次控制
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <param name="settings"></param>
        public void SetDataDefault<T>(T item, List<data_default_rule_setting> settings) where T : class, new()
        {
            if (settings == null || settings.Count == 0) return;
            // Order matters: the object is captured in orgData before this pass.
            // SetFieldDataDefault then leaves alone any property whose value no longer equals
            // orgData's, so values set here are not overwritten by field copies.
            var funFieldSettings = settings.Where(n => n.IS_SET_DEFAULT_VALUE == "Y");
            var orgData = new T();
            orgData.Extend(item);
            CommonMethod.SetDataDefault<T>(item, funFieldSettings.ToList(), false, fromDatas);
            var fieldSettings = settings.Where(n => n.IS_SET_DEFAULT_VALUE != "Y");
            SetFieldDataDefault(item, fieldSettings.ToList(), orgData);
        }

        /// <summary>
        /// For each source object and setting, finds the source and target properties by name and
        /// skips either one if missing. Also skips a null source value. It converts the value to
        /// the target property type; for example a decimal 5 becomes the string "5" for a string
        /// property. If conversion throws, the value is assigned unconverted.
        /// </summary>
        private void SetFieldDataDefault<T>(T item, List<data_default_rule_setting> fieldSettings, T orgItem)
        {
            foreach (var fromDataInfo in BuildFieldDataMap(item, fieldSettings))
            {
                var fromData = fromDataInfo.Key;
                if (fromData == null) continue;
                var type = fromData.GetType();
                foreach (var fieldSetting in fromDataInfo.Value)
                {
                    var fromField = type.GetProperty(fieldSetting.FROM_FIELD_NAME);
                    if (fromField == null) continue;
                    var propertyInfo = typeof(T).GetProperty(fieldSetting.FIELD_NAME);
                    if (propertyInfo == null) continue;
                    var value = propertyInfo.GetValue(item, null);
                    var orgValue = propertyInfo.GetValue(orgItem, null);
                    if (!Equals(value, orgValue)) continue;//被相关规则赋值过就跳过

                    var fromValue = fromField.GetValue(fromData);
                    if (fromValue == null) continue;
                    try
                    {
                        fromValue = Convert.ChangeType(fromValue, propertyInfo.PropertyType);
                    }
                    catch { }
                    propertyInfo.SetValue(item, fromValue);
                }
            }
        }

        /// <summary>
        /// Groups the settings by the object they read from. A FROM_TABLE_NAME listed in the
        /// current table names reads from the item itself; any other uses the subclass GetFromData.
        /// A setting with no source object is dropped.
        /// </summary>
        protected virtual IEnumerable<KeyValuePair<object, List<data_default_rule_setting>>> BuildFieldDataMap<T>(T item, List<data_default_rule_setting> settings)
        {
            var fromDataMap = new Dictionary<object, List<data_default_rule_setting>>();
            foreach (var setting in settings)
            {
                object fromData = null;
                if (IsCurrentData(setting.FROM_TABLE_NAME))
                {
                    fromData = (object)item;
                }
                else
                {
                    fromData = GetFromData(item, setting.FROM_TABLE_NAME);
                }
                if (fromData != null)
                {
                    if (!fromDataMap.ContainsKey(fromData))
                    {
                        fromDataMap.Add(fromData, new List<data_default_rule_setting>());
                    }
                    fromDataMap[fromData].Add(setting);
                }
            }
            return fromDataMap;
        }

        /// <summary>
        /// Matches against the table names read in the constructor, not the property's current
        /// value.
        /// </summary>
        protected bool IsCurrentData(string tableName)
        {
            return currentTableNames.Contains(tableName);
        }
        protected abstract object GetFromData<T>(T item, string tableName);

        #endregion

        /// <summary>
        /// Returns the object stored under that table name by SetConditionProcessorData, or null if
        /// none was stored.
        /// </summary>
        protected virtual object GetPrimaryDataByProcessorDataKey(string primaryProcessorDataKey)
        {
            if (conditionProcessorData.ContainsKey(primaryProcessorDataKey)) return conditionProcessorData[primaryProcessorDataKey];
            return null;
        }
    }
}
