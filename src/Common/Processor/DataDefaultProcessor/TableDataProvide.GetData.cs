/*
 * Resolves related rows for a source record. InitDefaultData stores the record, InitPropertyInfo
 * optionally names which of its properties are key fields, and GetData maps a lower-cased table id
 * through the Tables map to an entity type and a key-building strategy. The chosen strategy reads
 * key values from the stored record by reflection, and the row is loaded through a reflective call
 * to GetByID<T>, which forwards to the resolved CrudRepositoryBase. Subclasses replace Tables and
 * override the default key-field lookups and the combination-key hooks. PreLoadData separately
 * groups a batch's SKU ids by owner for CacheOwnerInfo before a subclass hook runs.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Helper;
using SCM.WMS7.Contract.Service.Interface;
using SCM.WMS7.Contract.Service.Interface.WideService;
using SCM.WMS7.Contract.Service.Interface.WideService.Entity;
using SCM.WMS7.Contract.Service.Interface.WideService.Entity.Shipping;
using SCM.WMS7.DataDefaultController.Entity;
using SCM.WMS7.DataDefaultController.Interface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.QueryInterface;
using SCM.WMS7.Service.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Entity;
using Quantum.Application;
using Quantum.Framework.SystemDesign.ContractService;
using Quantum.Framework.FileCenter.Contract;
using SCM.WMS7.DTO;
using System.Reflection.Emit;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public abstract partial class TableDataProvide : ITableDataProvide
    {
        private readonly IWmsWorkContext Unity;
        private readonly CrudRepositoryBase repo;
        // 原始数据
        private object orgData;
        // 排序后的主键数据
        Dictionary<TableProperty, PropertyInfo> propertyInfo;
        /// <summary>
        /// Receives the owner-to-SKU groupings built in PreLoadData. It is resolved once from the
        /// work context in the constructor.
        /// </summary>
        CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Holds the id of the lookup in progress, so combination-key overrides can branch on it.
        /// Any nested GetConditionProcessData call overwrites it.
        /// </summary>
        protected string tableId;

        protected TableDataProvide(IWmsWorkContext unity)
        {
            this.Unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 原始数据
        /// </summary>
        protected object OrgData { get { return orgData; } }
        /// <summary>
        /// Dereferences orgData, so InitDefaultData must have been called with a non-null record
        /// before any key is built.
        /// </summary>
        private Type orgDataType { get { return orgData.GetType(); } }

        /// <summary>
        /// 项目中，已接口/父类的方式实现此方法，使用此方法作为初始化数据
        /// </summary>
        /// <param name="defaultData"></param>
        public void InitDefaultData(object defaultData)
        {
            this.orgData = defaultData;
        }

        /// <summary>
        /// 项目中，已接口/父类的方式实现此方法，使用此方法作为初始化数据
        /// </summary>
        /// <param name="propertyInfo"></param>
        public void InitPropertyInfo(Dictionary<TableProperty, PropertyInfo> propertyInfo)
        {
            // When supplied, its PrimaryField, DetailPrimaryField and PrimaryDetailField entries
            // take priority over the subclass default key fields.
            this.propertyInfo = propertyInfo;
        }

        /// <summary>
        /// 具体得到处理数据的方式
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field">在父类的Tables中是找不到限定条件为某个表有某个字段的表配置，
        ///                     所以可以用field去合适的地方寻找，该表配置是否存在合适的table</param>
        /// <returns></returns>
        public object GetData(string table, string field)
        {
            if (string.IsNullOrEmpty(table))
            { return null; }
            // Lower-casing lets an id such as "LOAD_ORDER" match the lower-case keys used in every
            // Tables map.
            table = table.ToLower();
            return this.GetConditionProcessData(table, field);
        }


        /// <summary>
        /// 根据条件处理数据 
        /// </summary>
        /// <returns></returns>

        public object GetConditionProcessData(string tableid, string field)
        {
            this.tableId = tableid;
            // A null result from GetPrimaryKeyDic means the id is not configured or no key could
            // be built, and no query is made.
            var pk = GetPrimaryKeyDic(tableid, field);   // pk为空，可能表表示当前表从原始表字段还不能获取数据
            if (pk == null) { return null; }
            // GetByID<T> is generic, so it is closed over the resolved entity type at run time.
            // The key array is passed as a single argument and binds to the params parameter as
            // the whole key list.
            var o = (this.GetType().GetMethod("GetByID").MakeGenericMethod(pk.Item1)).Invoke(this, new object[] { pk.Item2 });
            return o;
        }

        /// <summary>
        /// 把拆分出来的field处理
        /// </summary>
        /// <param name="paramKeys"></param>
        /// <returns></returns>
        private object[] ProcessParamKeys(object[] paramKeys)
        {
            // Each value is turned into text and split on "|^|", with empty pieces dropped. For
            // example, { "A|^|B", "C" } becomes { "A", "B", "C" }. The results are always strings,
            // whatever the original value types were.
            return paramKeys.SelectMany(x => x.ToString().Split("|^|", StringSplitOptions.RemoveEmptyEntries)).Select(x => (object)x).ToArray();
        }

        /// <summary>
        /// 获取所有维护的数据
        /// </summary>
        /// <returns></returns>
        public List<object> GetAllTableProcessData(string module, object[] paramKeys)
        {
            List<object> lst = new List<object>();
            var tables = this.GetAllTable();
            // The caller's keys are split once here and then shared by every table queried below.
            paramKeys = ProcessParamKeys(paramKeys);
            foreach (var item in tables)
            {
                // Every primary-key table is queried with the same key list. Tables with no
                // matching row are left out, so the result may be shorter than the table count or
                // empty.
                var o = (this.GetType().GetMethod("GetByID").MakeGenericMethod(item.Table)).Invoke(this, new object[] { paramKeys });
                if (o != null) { lst.Add(o); }
            }

            return lst;
        }

        private List<TableParamter> GetAllTable()
        {
            // Only Primarykey entries are included, so detail, SKU, LPN and combination tables
            // never take part in this bulk read.
            return Tables.Where(w => w.Value.ParamType == TableParamType.Primarykey).Select(s => s.Value).ToList();
        }

        /// <summary>
        /// 出库类型多个分支
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        protected virtual Tuple<Type, object[]> GetPrimaryKeyDic(string table, string field)
        {
            // Only ids in the current Tables map are reachable. Overrides that replace the map
            // lose the sku and container entries unless they also consult base.Tables.
            if (!Tables.ContainsKey(table)) { return null; }

            TableParamter tableParam = Tables[table];
            var k1 = new object[] { };
            if (!string.IsNullOrEmpty(field))
            {
                // Among tables sharing the requested table's strategy, the first type in the map's
                // enumeration order that declares a public property named field replaces the
                // mapped type. Because Tables builds new objects on every read, that change lasts
                // only for this call.
                var types = Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList();
                var t = CheckGetFieldType(types, field);
                if (t != null)
                {
                    tableParam.Table = t;
                }
            }
            // The strategy chosen is looked up by ParamType. A type absent from PrimaryKeyAction
            // throws KeyNotFoundException.
            k1 = PrimaryKeyAction[tableParam.ParamType].Invoke();

            return new Tuple<Type, object[]>(tableParam.Table, k1);
        }

        public T GetByID<T>(params object[] id) where T : class, new()
        {
            return repo.GetByID<T>(id);
        }

        /// <summary>
        /// Rebuilt on each access. It maps each of six key strategies to the function that reads
        /// that strategy's key values from the stored record.
        /// </summary>
        protected Dictionary<TableParamType, Func<object[]>> PrimaryKeyAction => new Dictionary<TableParamType, Func<object[]>>() {
            { TableParamType.Primarykey,()=> GetPrimaryKey()},
            { TableParamType.SkuMorePrimarykey,()=> GetSkuPrimaryKey()},
            { TableParamType.DetailMorePrimarykey,()=> GetDetailPrimaryKey()},
            { TableParamType.CombinationPrimarykey,()=> GetCombinationPrimarykey()},
            { TableParamType.CombinationDetailPrimarykey,()=> GetCombinationDetailPrimarykey()},
            { TableParamType.LpnPrimarykey,()=>
                {
                    // When the record has no LPN_ID, the strategy yields a null key. Otherwise it
                    // wraps the single value as a one-part key.
                    var value = GetLpnPrimarykey();
                    if(value==null){return null;}
                    return new object[] { value };
                }
            },
        };

        /// <summary>
        /// 初始化Table
        /// </summary>
        protected object[] GetPrimaryKey()
        {
            // Values are read from the stored record in property order and then split by
            // ProcessParamKeys. A value "A|^|B" therefore produces a two-part key.
            List<PropertyInfo> propertys = GetOrderPrimaryFieldPropertyInfos();
            return ProcessParamKeys(propertys.Select(n => n.GetValue(orgData)).ToArray());
        }

        /// <summary>
        ///获取主键字段集
        /// </summary>
        protected List<PropertyInfo> GetOrderPrimaryFieldPropertyInfos()
        {
            // orgData 数据类型为表类型
            if (this.propertyInfo != null && this.propertyInfo.ContainsKey(TableProperty.PrimaryField))
            {
                // Only the single configured PrimaryField is used, and it replaces the subclass
                // default entirely.
                var primaryProperty = this.propertyInfo[TableProperty.PrimaryField];
                return new List<PropertyInfo>() { primaryProperty };
            }
            else
            {
                return GetDefaultOrderPrimaryFieldPropertyInfos();
            }
        }

        protected virtual List<PropertyInfo> GetDefaultOrderPrimaryFieldPropertyInfos()
        {
            // Subclasses that do not override this can build Primarykey keys only when
            // InitPropertyInfo supplies PrimaryField.
            throw new NotImplementedException();
        }

        protected object[] GetDetailPrimaryKey()
        {
            // Unlike GetPrimaryKey, values are not split on "|^|", so each property contributes
            // exactly one key part.
            return GetDetailPrimaryFieldPropertyInfos().Select(n => n.GetValue(orgData)).ToArray();
        }

        /// <summary>
        ///获取明细主键字段集
        /// </summary>
        protected virtual List<PropertyInfo> GetDetailPrimaryFieldPropertyInfos()
        {
            //明细可重写此方法
            if (this.propertyInfo != null)
            {
                // A configured DetailPrimaryField alone takes priority and gives a one-part key,
                // even when PrimaryField and PrimaryDetailField are also configured.
                if (this.propertyInfo.ContainsKey(TableProperty.DetailPrimaryField))
                {
                    // 这类型没有double主键
                    var primaryProperty = this.propertyInfo[TableProperty.DetailPrimaryField];
                    return new List<PropertyInfo>() { primaryProperty };
                }
                else if (this.propertyInfo.ContainsKey(TableProperty.PrimaryField) && this.propertyInfo.ContainsKey(TableProperty.PrimaryDetailField))
                {
                    // The order is PrimaryField first, then PrimaryDetailField, and this is the
                    // order of the two key parts.
                    var primaryProperty = this.propertyInfo[TableProperty.PrimaryField];
                    var detailPropertyInfo = this.propertyInfo[TableProperty.PrimaryDetailField];
                    return new List<PropertyInfo>() { primaryProperty, detailPropertyInfo };
                }
            }

            // This is reached when no property map was given or it holds neither detail
            // configuration.
            return GetDefaultDetailPrimaryFieldPropertyInfos();
        }

        protected virtual List<PropertyInfo> GetDefaultDetailPrimaryFieldPropertyInfos()
        {
            // Subclasses using DetailMorePrimarykey tables without a configured detail field must
            // override this method.
            throw new NotImplementedException();
        }

        protected object[] GetSkuPrimaryKey()
        {
            // SKU_OWNER_ID is preferred. If it is absent, null or empty, OWNER_ID is used instead.
            // For example, a record with SKU_OWNER_ID "" and OWNER_ID "O1" keys on "O1".
            object skuowner = orgData.GetType().GetProperty("SKU_OWNER_ID")?.GetValue(orgData);
            if (skuowner == null || string.IsNullOrEmpty(skuowner.ToString()))
            {
                skuowner = orgData.GetType().GetProperty("OWNER_ID").GetValue(orgData);
            }
            object skuid = orgData.GetType().GetProperty("SKU_ID").GetValue(orgData);

            // The key is always owner first and SKU id second, for every SkuMorePrimarykey table.
            return new object[] { skuowner, skuid };
        }

        /// <summary>
        /// 组合主键，如出库里的合单表
        /// </summary>
        /// <returns></returns>
        protected virtual object[] GetCombinationPrimarykey() { return null; }

        /// <summary>
        /// 组合明细主键，如出库里的合单明细表
        /// </summary>
        /// <returns></returns>
        protected virtual object[] GetCombinationDetailPrimarykey() { return null; }

        protected object GetLpnPrimarykey()
        {
            // Returns null both when the record type has no LPN_ID property and when its value is
            // null.
            return orgDataType.GetProperty("LPN_ID")?.GetValue(orgData);
        }

        /// <summary>
        /// 配置模块key:原始表id value:数据配置
        /// key和源数据相关，特别重视
        /// </summary>
        protected virtual Dictionary<string, TableParamter> Tables
        {
            get
            {
                // These entries are reachable only from this base map, or from overrides that also
                // read base.Tables.
                return new Dictionary<string, TableParamter>()
                {
                    { "sku",new TableParamter(){Table=typeof(sku),ParamType=TableParamType.SkuMorePrimarykey }},
                    { "sku_udf",new TableParamter(){Table=typeof(sku_udf),ParamType=TableParamType.SkuMorePrimarykey }},
                    { "sku_rule",new TableParamter(){Table=typeof(sku_rule),ParamType=TableParamType.SkuMorePrimarykey }},
                    { "sku_barcode",new TableParamter(){Table=typeof(sku_barcode),ParamType=TableParamType.SkuMorePrimarykey }},
                    { "sku_alias",new TableParamter(){Table=typeof(sku_alias),ParamType=TableParamType.SkuMorePrimarykey }},
                    { "sku_loc",new TableParamter(){Table=typeof(sku_loc),ParamType=TableParamType.SkuMorePrimarykey }},
                    { "container",new TableParamter(){Table=typeof(container),ParamType=TableParamType.LpnPrimarykey }},
                };
            }
        }

        protected Type CheckGetFieldType(List<Type> types, string field)
        {
            foreach (var t in types)
            {
                // GetProperty matches a public property by exact, case-sensitive name. The first
                // type in list order that has the property wins.
                if (t.GetProperty(field) != null)
                {
                    return t;
                }
            }
            return null;
        }

        public void PreLoadData(IList list)
        {
            // This early return happens before PreLoadDataBiz, so subclass preloading is skipped
            // for an empty batch.
            if (StringHelper.IsEmpty(list)) { return; }
            // Properties are taken from the first element's base type, so every element is
            // expected to derive from that same type. If either property is missing there, the
            // method returns before PreLoadDataBiz runs.
            var skuprop = list[0].GetType().BaseType.GetProperty("SKU_ID");
            if (skuprop == null) { return; }
            var ownerprop = list[0].GetType().BaseType.GetProperty("OWNER_ID");
            if (ownerprop == null) { return; }
            Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();
            for (int i = 0; i < list.Count; i++)
            {
                var owner = ownerprop.GetValue(list[i]);
                var sku = skuprop.GetValue(list[i]);

                // Rows with a null or empty owner or SKU are left out of the grouping.
                if (string.IsNullOrEmpty(owner?.ToString())) { continue; }
                if (string.IsNullOrEmpty(sku?.ToString())) { continue; }


                // SKUs are grouped by the owner's text. Duplicate SKUs for one owner are kept,
                // because the list is not deduplicated. For example, rows (O1,S1), (O1,S1),
                // (O2,S2) give O1→[S1,S1] and O2→[S2].
                if (!dic.ContainsKey(owner.ToString()))
                {
                    dic.Add(owner.ToString(), new List<string>() { sku.ToString() });
                }
                else
                {
                    dic[owner.ToString()].Add(sku.ToString());
                }
            }

            foreach (var item in dic)
            {
                // AddSkus is called once per distinct owner, with all of that owner's SKU ids.
                ownerInfo.AddSkus(item.Key, item.Value.ToArray());
            }

            // The subclass hook runs only after the owner grouping has been handed to
            // CacheOwnerInfo.
            this.PreLoadDataBiz(list);
        }

        /// <summary>
        /// This default does nothing. Subclasses override it to preload their own rows for the same
        /// batch.
        /// </summary>
        public virtual void PreLoadDataBiz(IList list) { }
    }
}
