/*
 * Decides whether a list of objects satisfies an ordered list of condition settings, each giving a
 * table, a field, an operator, a value and an And/Or link. For each object, ConditionProcessor
 * folds the conditions from left to right, and every object must pass. In the search path, the
 * condition's upper-cased table name selects an OraDataMapping subclass. That subclass pulls key
 * values from the input objects, queries the related rows through the repository and returns them
 * for comparison. In the non-search path, the object's own property or dictionary entry is
 * compared instead. Callers set IsDirectDTO, then supply conditions and data through Init,
 * SetRateFilter or SetData before any evaluation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 根据给定的条件类型输出条件匹配结果
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ConditionProcessor<T>
    {
        /// <summary>
        /// Resolved from the work context in the constructor and handed to every mapping instance,
        /// which runs its queries through it.
        /// </summary>
        CrudRepositoryBase repo;

        /// <summary>
        /// Supplies the table-name lookup (DtoMapping) and the field resolution (GetFiledInfo) used
        /// by both evaluation paths.
        /// </summary>
        DDLHelper ddl;

        /// <summary>
        /// Always typeof(T); each mapping receives it so it can find key properties on the input
        /// objects by reflection.
        /// </summary>
        Type type;

        /// <summary>
        /// 条件
        /// </summary>
        private List<ConditionSetting> conditions;

        /// <summary>
        /// 条件的枚举
        /// </summary>
        private int conditionIndex;

        /// <summary>
        /// 表对应的缓存
        /// </summary>
        Dictionary<string, OraDataMapping<T>> oraDataMapping;

        /// <summary>
        /// 条件对应的数据缓存
        /// </summary>
        Dictionary<ConditionSetting, OraDataMappingData> conditionDataMapping;

        /// <summary>
        /// 比对数据
        /// </summary>
        private List<T> objs;

        public ConditionProcessor(Quantum.Framework.IWmsWorkContext unity)
        {
            // The constructor only resolves dependencies; the conditions, the data and the mapping
            // table are all set later by Init, SetRateFilter or SetData.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.ddl = new DDLHelper();
            this.type = typeof(T);
        }

        /// <summary>
        /// 条件接连类型
        /// </summary>
        public enum ConditionLogin
        {
            /// <summary>
            /// These names are compared case-insensitively with ConditionSetting.Logic, so stored
            /// text such as "and" or "OR" also counts; any other text never short-circuits.
            /// </summary>
            And,

            Or
        }


        private List<ConditionSetting> Conditions
        {
            get
            {
                // Stays null until Init or SetRateFilter runs; SetData alone does not set it.
                return this.conditions;
            }
        }

        /// <summary>
        /// Direct DTO匹配
        /// </summary>
        public bool IsDirectDTO { get; set; }

        #region  初始化
        /// <summary>
        /// ConditionProcessor
        /// </summary>
        /// <param name="conditions">Condition List</param>
        public void Init(List<ConditionSetting> conditions)
        {
            // Init leaves objs untouched, so the cache step below only builds something when data
            // was already supplied earlier.
            this.conditions = conditions;

            // Keys are the upper-cased table names that GetConditionObjs looks up. Aliases such as
            // RECEIPT and RECEIPTEDITDTO get separate instances of the same class, so they never
            // share query results. Rebuilding the table drops everything the previous instances
            // had queried.
            oraDataMapping = new Dictionary<string, OraDataMapping<T>>()
            {
                {"SKU", new SkuOraData<T>(repo,type)},
                {"SHIPPINGORDEREDITDTO", new ShippingOraData<T>(repo,type)},
                {"SHIPPING_ORDER", new ShippingOraData<T>(repo,type)},
                {"RECEIPTEDITDTO", new ReceiptOraData<T>(repo,type)},
                {"RECEIPT", new ReceiptOraData<T>(repo,type)},
                {"CUSTOMER", new CustomerOraData<T>(repo,type)},
                {"VENDOR", new VendorOraData<T>(repo,type)},
                {"LOT_ATTRIBUTE", new LotAttrubuteOraData<T>(repo,type)},
                {"ASSEMBLYORDEREDITDTO", new AssemblyOrderOraData<T>(repo,type)},
                {"DISASSEMBLYORDEREDITDTO", new DisassemblyOrderOraData<T>(repo,type)},
                {"VASORDEREDITDTO", new VasOrderOraData<T>(repo,type)},
                {"INVMOVEEDITDTO", new InvMoveOraData<T>(repo,type)},
                {"INVTRANSFEREDITDTO", new InvTransferOraData<T>(repo,type)},
                {"INVOTRANSFEREDITDTO", new InvOTransferOraData<T>(repo,type)},
                {"VASCHARGEEDITDTO", new VasChargeOraData<T>(repo,type)},
                {"INVCOUNTEDITDTO", new InvCountOraData<T>(repo, type)},
                {"LOADORDEREDITDTO", new LoadOrderOraData<T>(repo, type)},
                {"OGREPORTEDITDTO", new OgReportOraData<T>(repo, type)}
            };

            // Direct DTO evaluation reads values straight from the objects, so no field info is
            // resolved in advance.
            if (IsDirectDTO)
            {
                return;
            }
            CacheOraDataMap();
        }
        #endregion

        /// <summary>
        /// SetRateFilter
        /// </summary>
        /// <param name="conditions"></param>
        /// <param name="objs"></param>
        public void SetRateFilter(List<ConditionSetting> conditions, List<T> objs)
        {
            // Unlike Init and SetData, this stores both inputs but never calls CacheOraDataMap, so
            // field info is resolved per condition during evaluation.
            this.conditions = conditions;
            this.objs = objs;

            oraDataMapping = new Dictionary<string, OraDataMapping<T>>()
            {
                {"SKU", new SkuOraData<T>(repo,type)},
                {"SHIPPINGORDEREDITDTO", new ShippingOraData<T>(repo,type)},
                {"SHIPPING_ORDER", new ShippingOraData<T>(repo,type)},
                {"RECEIPTEDITDTO", new ReceiptOraData<T>(repo,type)},
                {"RECEIPT", new ReceiptOraData<T>(repo,type)},
                {"CUSTOMER", new CustomerOraData<T>(repo,type)},
                {"VENDOR", new VendorOraData<T>(repo,type)},
                {"LOT_ATTRIBUTE", new LotAttrubuteOraData<T>(repo,type)},
                {"ASSEMBLYORDEREDITDTO", new AssemblyOrderOraData<T>(repo,type)},
                {"DISASSEMBLYORDEREDITDTO", new DisassemblyOrderOraData<T>(repo,type)},
                {"VASORDEREDITDTO", new VasOrderOraData<T>(repo,type)},
                {"INVMOVEEDITDTO", new InvMoveOraData<T>(repo,type)},
                {"INVTRANSFEREDITDTO", new InvTransferOraData<T>(repo,type)},
                {"INVOTRANSFEREDITDTO", new InvOTransferOraData<T>(repo,type)},
                {"VASCHARGEEDITDTO", new VasChargeOraData<T>(repo,type)},
                {"INVCOUNTEDITDTO", new InvCountOraData<T>(repo, type)},
                {"LOADORDEREDITDTO", new LoadOrderOraData<T>(repo, type)},
                {"OGREPORTEDITDTO", new OgReportOraData<T>(repo, type)}
            };

        }

        /// <summary>
        /// SetData
        /// </summary>
        /// <param name="objs"></param>
        public void SetData(List<T> objs)
        {
            // New data also replaces every mapping instance, so no query result for the previous
            // objects is reused.
            this.objs = objs;

            oraDataMapping = new Dictionary<string, OraDataMapping<T>>()
            {
                {"SKU", new SkuOraData<T>(repo,type)},
                {"SHIPPINGORDEREDITDTO", new ShippingOraData<T>(repo,type)},
                {"SHIPPING_ORDER", new ShippingOraData<T>(repo,type)},
                {"RECEIPTEDITDTO", new ReceiptOraData<T>(repo,type)},
                {"RECEIPT", new ReceiptOraData<T>(repo,type)},
                {"CUSTOMER", new CustomerOraData<T>(repo,type)},
                {"VENDOR", new VendorOraData<T>(repo,type)},
                {"LOT_ATTRIBUTE", new LotAttrubuteOraData<T>(repo,type)},
                {"ASSEMBLYORDEREDITDTO", new AssemblyOrderOraData<T>(repo,type)},
                {"DISASSEMBLYORDEREDITDTO", new DisassemblyOrderOraData<T>(repo,type)},
                {"VASORDEREDITDTO", new VasOrderOraData<T>(repo,type)},
                {"INVMOVEEDITDTO", new InvMoveOraData<T>(repo,type)},
                {"INVTRANSFEREDITDTO", new InvTransferOraData<T>(repo,type)},
                {"INVOTRANSFEREDITDTO", new InvOTransferOraData<T>(repo,type)},
                {"VASCHARGEEDITDTO", new VasChargeOraData<T>(repo,type)},
                {"INVCOUNTEDITDTO", new InvCountOraData<T>(repo,type)},
                {"LOADORDEREDITDTO", new LoadOrderOraData<T>(repo, type)},
                {"OGREPORTEDITDTO", new OgReportOraData<T>(repo, type)}
            };

            // The flag is read here, so it has to be set before SetData for the cache step to be
            // skipped.
            if (IsDirectDTO)
            {
                return;
            }

            // This builds something only when conditions are already present, because
            // CacheOraDataMap needs both lists non-empty.
            CacheOraDataMap();
        }

        /// <summary>
        /// IsSatisfyCondition
        /// </summary>
        /// <param name="objs"></param>
        /// <returns></returns>
        public bool IsSatisfyCondition(List<T> objs)
        {
            // Same as SetData followed by a search-mode evaluation, which switches to the direct
            // path when IsDirectDTO is true.
            this.SetData(objs);
            return this.IsSatisfyCondition();
        }

        /// <summary>
        /// IsSatisfyCondition
        /// </summary>
        /// <returns></returns>
        public bool IsSatisfyCondition()
        {
            // Defaults to the search path; the overload below turns it off for direct DTO data.
            return IsSatisfyCondition(true);
        }

        /// <summary>
        /// IsSatisfyCondition
        /// </summary>
        /// <param name="isSearchCheck"></param>
        /// <returns></returns>
        public bool IsSatisfyCondition(bool isSearchCheck)
        {
            // Both guards throw NullReferenceException carrying the member name instead of
            // returning false, so empty conditions or empty data are errors, not a pass.
            if (Conditions == null || Conditions.Count == 0)
            {
                throw new NullReferenceException("Conditions");
            }

            if (objs == null || objs.Count == 0)
            {
                throw new NullReferenceException("objs");
            }

            // Direct DTO data always goes through IsValidNoSerach, whatever the caller asked for.
            if (isSearchCheck && this.IsDirectDTO)
                isSearchCheck = false;

            // Nullable so the first condition of each object can be recognised: the link check
            // below only applies once some result exists.
            var flag = default(bool?);
            foreach (var obj in objs)
            {
                // Reset per object, because each object is judged on its own and all of them must
                // pass.
                flag = null;

                // The cursor lives in an instance field and restarts at zero for every object.
                conditionIndex = 0;
                while (this.conditionIndex < Conditions.Count)
                {
                    var condition = Conditions[this.conditionIndex++];

                    // Logic links a condition to the result so far; the first condition's Logic is
                    // ignored because flag is null. An And after false, or an Or after true, ends
                    // the list at once and skips every remaining condition. Otherwise the current
                    // result replaces flag, which equals true And x or false Or x; a null or
                    // unknown Logic also just replaces it. Example: [c1 true, c2 And false, c3 Or
                    // true] ends true, while [c1 false, c2 And, c3 Or true] stops at c2 with false
                    // and never evaluates c3.
                    if (flag != null && condition.Logic != null)
                    {
                        if (condition.Logic.Equals(ConditionLogin.And.ToString(), StringComparison.OrdinalIgnoreCase) && (!flag.Value))
                        {
                            flag = false;
                            break;
                        }
                        else if (condition.Logic.Equals(ConditionLogin.Or.ToString(), StringComparison.OrdinalIgnoreCase) && flag.Value)
                        {
                            flag = true;
                            break;
                        }
                    }

                    flag = isSearchCheck ? IsValid(condition, obj) : this.IsValidNoSerach(condition, obj);

                }

                // One failing object decides the whole call, and later objects are not evaluated.
                if (!flag.GetValueOrDefault())
                {
                    break;
                }
            }

            // This returns the last evaluated object's result, which is true only when every
            // object passed.
            return flag.GetValueOrDefault();
        }

        /// <summary>
        /// IsValid
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private bool IsValid(ConditionSetting condition, T obj)
        {
            // fieldInfo starts null so that GetConditionObjs either takes the cached value or
            // resolves it; after a normal return it is set.
            DDLInfoDTO fieldInfo = null;
            // The one-item list becomes the mapping's input data, and the returned list holds the
            // key-only or queried rows for the condition's table.
            var objs = GetConditionObjs(condition, new List<T> { obj }, ref fieldInfo);

            var destProp = fieldInfo.Field;

            // Every returned row must match, so a single mismatch fails the condition. An empty
            // list, such as a key with no stored rows, leaves the loop unrun and yields true.
            foreach (var o in objs)
            {
                var val = destProp.GetValue(o);
                // The matcher is built from the operator and the property's declared type, not
                // from the runtime type of the value.
                var matcher = ConditionOperate.ConditionOperateBuilder.Create(condition.Op, destProp.PropertyType);

                if (!matcher.IsMatch(val, condition.Val))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Not Serach 的条件匹配 IsValidNoSerach
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private bool IsValidNoSerach(ConditionSetting condition, T obj)
        {
            // Objects that implement IDictionary<string, object> are matched by key instead of by
            // property.
            var dict = obj as IDictionary<string, object>;
            if (dict != null)
            {
                // A missing key fails the condition rather than throwing; key lookup follows the
                // dictionary's own comparer.
                if (!dict.ContainsKey(condition.Field))
                    return false;

                var val = dict[condition.Field];
                Type valType = null;
                // A null value has no runtime type to choose a matcher from, so Utility.StrType is
                // used in its place.
                if (val == null)
                {
                    valType = Utility.StrType;
                }
                else
                {
                    valType = val.GetType();
                }
                var matcher = ConditionOperate.ConditionOperateBuilder.Create(condition.Op, valType);

                if (!matcher.IsMatch(val, condition.Val))
                {
                    return false;
                }
            }
            else
            {

                // For ordinary objects, the field must exist on T itself, and no other table is
                // consulted.
                DDLInfoDTO fieldInfo = null;
                // The same one-item list comes back, so the comparison below reads this object's
                // own property.
                var objs = this.GetNotSerachConditionObjs(condition, new List<T> { obj }, ref fieldInfo);

                var destProp = fieldInfo.Field;

                foreach (var o in objs)
                {
                    var val = destProp.GetValue(o);

                    var matcher = ConditionOperate.ConditionOperateBuilder.Create(condition.Op, destProp.PropertyType);

                    if (!matcher.IsMatch(val, condition.Val))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 条件对象集合
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="objs"></param>
        /// <param name="fieldInfo"></param>
        /// <returns></returns>
        private System.Collections.IList GetConditionObjs(ConditionSetting condition, List<T> objs, ref DDLInfoDTO fieldInfo)
        {
            // Field info cached by CacheOraDataMap is reused; without a cache entry, it is
            // resolved below on every call.
            if (conditionDataMapping != null && conditionDataMapping.ContainsKey(condition))
            {
                var mappingData = conditionDataMapping[condition];

                fieldInfo = mappingData.DDLInfo;
            }

            // Both lookups that follow use the upper-cased name, so "receipt" and "RECEIPT" select
            // the same entry.
            var tableUpper = condition.Table.ToUpper();

            // An unknown table throws ArgumentException with the table name appended to the
            // resource text.
            if (!ddl.DtoMapping.ContainsKey(tableUpper))
            {
                throw new ArgumentException(C.R("Common_000062") + condition.Table);
            }

            if (fieldInfo == null)
            {
                // The field is resolved against the DtoMapping entry for the table; a null result
                // means the field does not belong to it.
                fieldInfo = ddl.GetFiledInfo(condition.Field, ddl.DtoMapping[tableUpper]);
            }

            if (fieldInfo == null)
            {
                throw new ArgumentException(string.Format(C.R("Common_000063"), condition.Table, condition.Field));
            }
            // A table known to DtoMapping but missing from oraDataMapping makes this indexer throw
            // KeyNotFoundException.
            var mapping = oraDataMapping[tableUpper];
            // SetOraData clears the mapping's cached result lists, so Map generates them again for
            // the given objects.
            mapping.SetOraData(objs);

            return mapping.Map(fieldInfo);
        }

        /// <summary>
        /// GetNotSerachConditionObjs
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="objs"></param>
        /// <param name="fieldInfo"></param>
        /// <returns></returns>
        private System.Collections.IList GetNotSerachConditionObjs(ConditionSetting condition, List<T> objs, ref DDLInfoDTO fieldInfo)
        {

            // IsValidNoSerach passes fieldInfo as null, so resolution against typeof(T) happens on
            // each call from there and no cache is consulted.
            if (fieldInfo == null)
            {
                fieldInfo = ddl.GetFiledInfo(condition.Field, new Type[] { typeof(T) });
            }

            if (fieldInfo == null)
            {
                throw new ArgumentException(string.Format(C.R("Common_000063"), condition.Table, condition.Field));
            }

            return objs;
        }

        /// <summary>
        /// CacheOraDataMap
        /// </summary>
        private void CacheOraDataMap()
        {
            // When either list is missing or empty, nothing is built and the existing dictionary
            // is left as it was.
            if (objs != null && objs.Count > 0 && Conditions != null && Conditions.Count > 0)
            {
                // A fresh dictionary is made on each call; Add throws if a condition equal to an
                // earlier one, under the dictionary's key equality, appears twice.
                conditionDataMapping = new Dictionary<ConditionSetting, OraDataMappingData>();
                foreach (var condition in Conditions)
                {
                    DDLInfoDTO fieldInfo = null;
                    // The full lookup over all objects checks every condition's table and field up
                    // front, throwing on the first bad one; only the resolved field info is kept.
                    var conditionObjs = GetConditionObjs(condition, this.objs, ref fieldInfo);
                    conditionDataMapping.Add(condition, new OraDataMappingData { DDLInfo = fieldInfo });
                }
            }
        }

        /// <summary>
        /// 对象集合
        /// </summary>
        /// <param name="objs"></param>
        public void SetData(System.Collections.IList objs)
        {
            // A list that is not a List<T> becomes null here, which later makes evaluation throw
            // for objs.
            this.SetData(objs as List<T>);
        }

        /// <summary>
        /// Ora数据集合
        /// </summary>
        public class OraDataMappingData
        {
            /// <summary>
            /// DDLInfo
            /// </summary>
            public DDLInfoDTO DDLInfo { get; set; }
        }
    }

    /// <summary>
    /// Ora数据集合
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class OraDataMapping<T>
    {
        /// <summary>
        /// 传入的数据
        /// </summary>
        private List<T> oraData;

        /// <summary>
        /// 投入的Crud
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 类型
        /// </summary>
        private Type type;

        /// <summary>
        ///  主键数组
        /// </summary>
        private readonly string[] primaryKeys;

        /// <summary>
        /// 主键数组初始化
        /// </summary>
        /// <returns></returns>
        protected abstract string[] InitPrimaryKeys();

        /// <summary>
        /// OraData
        /// </summary>
        /// <param name="repo"></param>
        public OraDataMapping(CrudRepositoryBase repo)
            : this(repo, typeof(T))
        { }

        /// <summary>
        /// OraData
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="t"></param>
        public OraDataMapping(CrudRepositoryBase repo, Type t)
        {
            this.repo = repo;
            this.type = t;
            // InitPrimaryKeys is an abstract call made from the base constructor, before any
            // subclass constructor body runs. Overrides must not rely on subclass fields; the ones
            // shown return literals.
            primaryKeys = InitPrimaryKeys();
        }

        /// <summary>
        /// 设置Oracle数据
        /// </summary>
        /// <param name="oraData"></param>
        public void SetOraData(List<T> oraData)
        {
            // Only the two result caches are cleared; fields kept by subclasses are left as they
            // are.
            DefaultDatas = null;
            Datas = null;
            this.oraData = oraData;
        }

        /// <summary>
        /// 默认Data
        /// </summary>
        protected Dictionary<Type, System.Collections.IList> DefaultDatas { get; set; }

        /// <summary>
        /// 传入数据
        /// </summary>
        protected Dictionary<Type, System.Collections.IList> Datas { get; set; }

        /// <summary>
        /// 主键
        /// </summary>
        protected string[] PrimaryKeys
        {
            get { return this.primaryKeys; }
        }

        /// <summary>
        /// 类型
        /// </summary>
        protected Type Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// Crud仓储
        /// </summary>
        protected CrudRepositoryBase Repo
        {
            get { return this.repo; }
        }

        /// <summary>
        /// Ora传入数据
        /// </summary>
        public List<T> OraData
        {
            get
            {
                return this.oraData;
            }
        }

        /// <summary>
        /// 产生传入数据
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <returns></returns>
        public System.Collections.IList Map(DDLInfoDTO fieldInfo)
        {
            if (OraData == null)
            {
                // This throws before any lookup if SetOraData was never given a list.
                throw new NullReferenceException("OraData");
            }

            // Key-only rows are served only when the requested field is one of PrimaryKeys; any
            // other field of the same table falls through to the queried rows.
            if (PrimaryKeys != null && DefaultDatas != null && DefaultDatas.ContainsKey(fieldInfo.Table) && PrimaryKeys.Contains(fieldInfo.Field.Name))
            {
                return DefaultDatas[fieldInfo.Table];
            }

            // Queried rows are stored by entity type, so later conditions on other fields of the
            // same table reuse one query until SetOraData clears it.
            if (Datas != null && Datas.ContainsKey(fieldInfo.Table))
            {
                return Datas[fieldInfo.Table];
            }

            // GenerateMappingData must add an entry for fieldInfo.Table to one of the two caches
            // or throw, or the recursive call below would never end.
            GenerateMappingData(fieldInfo);

            return Map(fieldInfo);
        }

        /// <summary>
        /// GenerateMappingData
        /// </summary>
        /// <param name="fieldInfo"></param>
        protected abstract void GenerateMappingData(DDLInfoDTO fieldInfo);
    }

  

    /// <summary>
    /// SkuOraData
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SkuOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// The owner value comes from the first input object only, and every query and key-only row
        /// uses it.
        /// </summary>
        private string ownerId;

        /// <summary>
        /// Distinct SKU values of all input objects, as strings; inputs with A, A, B give [A, B].
        /// </summary>
        private string[] skuIds;

        /// <summary>
        /// Set after the first extraction, so this instance reads the key values from OraData once.
        /// </summary>
        private bool isGenerateOraPrimaryData;

        /// <summary>
        /// SkuOraData
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="t"></param>
        public SkuOraData(CrudRepositoryBase repo, Type t)
            : base(repo, t)
        { }

        /// <summary>
        /// 初始化主键
        /// </summary>
        /// <returns></returns>
        protected override string[] InitPrimaryKeys()
        {
            // These names must match the names tested in GenerateMappingData, because Map only
            // serves DefaultDatas for names in this array.
            return new string[] { "OWNER_ID", "SKU_ID" };
        }

        /// <summary>
        /// GenerateMappingData
        /// </summary>
        /// <param name="fieldInfo"></param>
        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
                isGenerateOraPrimaryData = true;
            }

            // A condition on a key field needs no query: the rows are built from the input values.
            // Example: owner O1 and SKU ids [A, B] give sku rows (O1, A) and (O1, B).
            if (new string[] { "OWNER_ID", "SKU_ID" }.Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null)
                {
                    DefaultDatas = new Dictionary<Type, System.Collections.IList>();
                }
                // Add throws if the table already has an entry; Map only gets here after finding
                // none for this field.
                DefaultDatas.Add(fieldInfo.Table, skuIds.Select(n => new SCM.WMS7.Model.Models.sku() { OWNER_ID = ownerId, SKU_ID = n }).ToList());
                return;
            }

            if (Datas == null)
            {
                Datas = new Dictionary<Type, System.Collections.IList>();
            }

            System.Collections.IList materlSkus = null;

            // Each supported entity type is filtered by the shared owner value and the distinct
            // SKU id list.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.sku))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.sku>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.sku_rule))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.sku_rule>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.sku_udf))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.sku_udf>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.sku_barcode))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.sku_barcode>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.sku_alias))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.sku_alias>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true);
            }
            else
            {
                // Any other entity type reaching this mapping raises a BusinessException instead
                // of yielding an empty list.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            }

            // Stored under the entity type, so Map's recursive call finds it and returns it.
            Datas.Add(fieldInfo.Table, materlSkus);
        }

        private void GenerateOraPrimaryData()
        {
            // Input types may carry the owner as SKU_OWNER_ID, with OWNER_ID as the fallback; both
            // the owner and SKU_ID properties are required, or ArgumentException is thrown.
            var ownerIdProp = ReflectionTool.GetPropertyInfoFromCache(Type, "SKU_OWNER_ID");
            if (ownerIdProp == null)
            {
                ownerIdProp = ReflectionTool.GetPropertyInfoFromCache(Type, "OWNER_ID");
            }
            var skuIdProp = ReflectionTool.GetPropertyInfoFromCache(Type, "SKU_ID");
            if (ownerIdProp == null || skuIdProp == null)
            {
                throw new ArgumentException(C.R("Common_000065"));
            }
            // First() would throw on an empty list, but the processor always passes at least one
            // object. Convert.ToString turns the property values into the strings compared with
            // the SKU columns.
            ownerId = Convert.ToString(ownerIdProp.GetValue(OraData.First()));
            skuIds = OraData.Select(n => Convert.ToString(skuIdProp.GetValue(n))).Distinct().ToArray();
        }
    }

    /// <summary>
    /// ShippingOraData
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ShippingOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Distinct SHIPPING_ORDER_ID values of the input objects, converted to strings.
        /// </summary>
        private string[] shippingOrderIDS;

        /// <summary>
        /// Once true, later generations reuse shippingOrderIDS instead of reading OraData again.
        /// </summary>
        private bool isGenerateOraPrimaryData;

        /// <summary>
        /// ShippingOraData
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="t"></param>
        public ShippingOraData(CrudRepositoryBase repo, Type t)
            : base(repo, t)
        { }

        /// <summary>
        /// 主键初始化
        /// </summary>
        /// <returns></returns>
        protected override string[] InitPrimaryKeys()
        {
            // This is the single key tested in GenerateMappingData; Map needs the two to agree.
            return new string[] { "SHIPPING_ORDER_ID" };
        }

        /// <summary>
        /// GenerateMappingData
        /// </summary>
        /// <param name="fieldInfo"></param>
        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
                isGenerateOraPrimaryData = true;
            }

            // A condition on the order id itself is answered from the input ids without a query,
            // with one shipping_order row per distinct id.
            if (new string[] { "SHIPPING_ORDER_ID" }.Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null)
                {
                    DefaultDatas = new Dictionary<Type, System.Collections.IList>();
                }
                DefaultDatas.Add(fieldInfo.Table, shippingOrderIDS.Select(n => new SCM.WMS7.Model.Models.shipping_order() { SHIPPING_ORDER_ID = n }).ToList());
                return;
            }

            if (Datas == null)
            {
                Datas = new Dictionary<Type, System.Collections.IList>();
            }

            System.Collections.IList materlSkus = null;

            // Every related entity type, the list view included, is filtered by the same id list.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.shipping_order))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.shipping_order>(n => shippingOrderIDS.Contains(n.SHIPPING_ORDER_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.shipping_transport))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.shipping_transport>(n => shippingOrderIDS.Contains(n.SHIPPING_ORDER_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.shipping_trade_partner))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.shipping_trade_partner>(n => shippingOrderIDS.Contains(n.SHIPPING_ORDER_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.shipping_udf))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.shipping_udf>(n => shippingOrderIDS.Contains(n.SHIPPING_ORDER_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.v_shipping_list))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.v_shipping_list>(n => shippingOrderIDS.Contains(n.SHIPPING_ORDER_ID), true);
            }
            else
            {
                // Entity types outside this list raise a BusinessException.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            }

            Datas.Add(fieldInfo.Table, materlSkus);
        }

        private void GenerateOraPrimaryData()
        {
            // The input type must expose SHIPPING_ORDER_ID; there is no fallback property.
            var orderIdProp = ReflectionTool.GetPropertyInfoFromCache(Type, "SHIPPING_ORDER_ID");
            if (orderIdProp == null)
            {
                throw new ArgumentException(C.R("Common_000066"));
            }

            // Inputs with ids 10, 10 and 11 give ["10", "11"], because the values are converted to
            // strings before Distinct.
            shippingOrderIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }

    /// <summary>
    /// ReceiptOraData
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ReceiptOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Distinct RECEIPT_ID values of the input objects, converted to strings and shared by all
        /// receipt queries.
        /// </summary>
        private string[] receiptIDS;

        /// <summary>
        /// Set after the first extraction, so receiptIDS is read from OraData once for this
        /// instance.
        /// </summary>
        private bool isGenerateOraPrimaryData;

        /// <summary>
        /// ReceiptOraData
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="t"></param>
        public ReceiptOraData(CrudRepositoryBase repo, Type t)
            : base(repo, t)
        { }

        /// <summary>
        /// 主键初始化
        /// </summary>
        /// <returns></returns>
        protected override string[] InitPrimaryKeys()
        {
            // This must agree with the name tested in GenerateMappingData, because Map serves
            // key-only rows only for fields listed here.
            return new string[] { "RECEIPT_ID" };
        }

        /// <summary>
        /// GenerateMappingData
        /// </summary>
        /// <param name="fieldInfo"></param>
        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
                isGenerateOraPrimaryData = true;
            }

            // A RECEIPT_ID condition is answered with one receipt row per distinct input id, with
            // no repository call.
            if (new string[] { "RECEIPT_ID" }.Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null)
                {
                    DefaultDatas = new Dictionary<Type, System.Collections.IList>();
                }
                DefaultDatas.Add(fieldInfo.Table, receiptIDS.Select(n => new SCM.WMS7.Model.Models.receipt() { RECEIPT_ID = n }).ToList());
                return;
            }

            if (Datas == null)
            {
                Datas = new Dictionary<Type, System.Collections.IList>();
            }

            System.Collections.IList materlSkus = null;

            // Each receipt-related entity type, including the list view, is filtered by the same
            // receipt id list.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.receipt))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.receipt>(n => receiptIDS.Contains(n.RECEIPT_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.receipt_arrival))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.receipt_arrival>(n => receiptIDS.Contains(n.RECEIPT_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.receipt_transport))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.receipt_transport>(n => receiptIDS.Contains(n.RECEIPT_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.receipt_trade_partner))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.receipt_trade_partner>(n => receiptIDS.Contains(n.RECEIPT_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.receipt_udf))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.receipt_udf>(n => receiptIDS.Contains(n.RECEIPT_ID), true);
            }
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.v_receipt_list))
            {
                materlSkus = Repo.GetByQuery<SCM.WMS7.Model.Models.v_receipt_list>(n => receiptIDS.Contains(n.RECEIPT_ID), true);
            }
            else
            {
                // Unsupported entity types raise a BusinessException rather than an empty list.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            }

            Datas.Add(fieldInfo.Table, materlSkus);
        }

        private void GenerateOraPrimaryData()
        {
            // The input type must expose RECEIPT_ID, or an ArgumentException is thrown before any
            // query.
            var orderIdProp = ReflectionTool.GetPropertyInfoFromCache(Type, "RECEIPT_ID");
            if (orderIdProp == null)
            {
                throw new ArgumentException(C.R("Common_000067"));
            }

            // Duplicates collapse after conversion, so several inputs that share one receipt
            // produce a single id.
            receiptIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
