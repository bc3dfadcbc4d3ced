/*
 * Builds and runs inventory queries against the vinventory primary table through the
 * RepositoryConditionUtil helpers. A static config holds the primary table and its full column
 * list. Each instance copies that config into config2, which IncludeLocation can extend with a
 * joined table and which paged searches overwrite with their sort fields. Condition objects become
 * AND-ed equality filters on primary columns, and ConditionItem lists are split by the table that
 * owns each field. All list searches end in one overload that passes the conditions through the
 * available-quantity helper, while summaries use a separate config and choose their quantity
 * helper by a flag that IncludeAvaialQty sets.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.Repository.RepositoryCondition.RepositoryConditionUtil;

namespace SCM.WMS7.Service.Common.Repository {
    /// <summary>
    /// 库存仓储类
    /// </summary>
    public class DynamicInvRepository {
        /// <summary>
        /// Static and shared by every instance; only the static constructor writes it. Sort, sum,
        /// group and constant settings are never assigned here, so they keep whatever defaults
        /// RepositoryConditionConfig gives them.
        /// </summary>
        private static readonly RepositoryConditionConfig config; //基础结构设置
        private RepositoryConditionConfig config2; //执行结构设置
        private CrudRepositoryBase repo; //查询仓储链接
        /// <summary>
        /// Keys are entity types whose reflected property names later serve as the column list of
        /// the joined table stored as the value.
        /// </summary>
        private Dictionary<Type, TableDef> typeTableMap; //类型字段映射
        /// <summary>
        /// Built lazily once by TableFieldMap and never rebuilt, so Include calls must come before
        /// the first search that resolves fields, or the joined table is missing from the cache.
        /// </summary>
        private List<Tuple<TableDef, List<string>>> tableFieldMap; //表字段映射
        private bool isIncludeAvaialQty; //查询条件中包含可用库存

        /// <summary>
        /// Every vinventory property becomes one selectable field attributed to the vinventory
        /// table, so the default select list is the whole primary row.
        /// </summary>
        static DynamicInvRepository() {
            TableDef primaryTableDef = new TableDef { TableName = "vinventory" }; //主表名设置
            config = new RepositoryConditionConfig {
                PrimaryTableDef = primaryTableDef, //主表名设置
                SelectFieldRelationTables = ReflectionTool.GetPropertyInfosFromCache(typeof(vinventory)).Select(n => new FieldRelationTable {
                    Table = primaryTableDef.TableName, //主表名设置
                    Field = n.Name //仅支持主表字段
                }).ToList()
            };
        }

        /// <summary>
        /// 特定查询库存
        /// </summary>
        /// <param name="repo">库存仓储</param>
        public DynamicInvRepository(CrudRepositoryBase repo) {
            // The repository is held for the object's lifetime and passed to each Search and Sum
            // call.
            this.repo = repo;
            this.typeTableMap = new Dictionary<Type, TableDef>();
            // Per-instance config that later calls grow (included tables, sort), so one
            // instance carries that state across calls.
            config2 = new RepositoryConditionConfig {
                PrimaryTableDef = config.PrimaryTableDef,
                SelectFieldRelationTables = config.SelectFieldRelationTables,
                SortFieldRelationTables = config.SortFieldRelationTables //默认排序设置
            };
        }

        /// <summary>
        /// 引用库位
        /// </summary>
        public void IncludeLocation() {
            // Joins location on location.LOC = vinventory.LOC. Calling this twice throws, because
            // typeTableMap rejects a second typeof(location) key.
            IncludeTable<location>(new TableDef {
                TableName = "location", Relations = new List<TableRelation> {
            new TableRelation { Field = "LOC", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "LOC" }
        }
            });
        }

        /// <summary>
        /// 引用表
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="table">表</param>
        private void IncludeTable<T>(TableDef table) {
            // TableDefs starts out null and is created on the first include, which is what
            // GetTableFieldMap tests to decide whether any joins exist.
            if (config2.TableDefs == null)
                config2.TableDefs = new List<TableDef>();
            config2.TableDefs.Add(table);
            // If the type is already present this throws after the table has already been appended
            // to config2.TableDefs.
            typeTableMap.Add(typeof(T), table);
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        /// <typeparam name="T">查询条件类型</typeparam>
        /// <param name="objCondition">查询条件</param>
        /// <param name="excludeFields">排除字段</param>
        /// <returns>库存数据集</returns>
        public List<SCM.WMS7.Model.Models.vinventory> Search<T>(T objCondition, params string[] excludeFields)
            where T : class, new() {
            //创建条件
            List<IDynamicRepositoryConditionSetting> conditions = BuildCondtions(objCondition, excludeFields);
            //查询
            return Search(conditions);
        }

        /// <summary>
        /// 获取字段对应表结构
        /// </summary>
        /// <param name="fields">字段</param>
        /// <returns>字段对应表结构</returns>
        private Dictionary<string, TableDef> GetTableFieldMap(List<string> fields) {
            // Resolves each field name to the table whose column list contains it; the result
            // drives both condition grouping and sort mapping.
            Dictionary<string, TableDef> map = new Dictionary<string, TableDef>();
            if (config2.TableDefs != null && config2.TableDefs.Count > 0) {
                foreach (var field in fields) {
                    bool isFind = false;
                    // Tables are searched in list order with the primary table first, so a name
                    // present in both, such as LOC with location included, resolves to vinventory.
                    foreach (var item in TableFieldMap) {
                        if (item.Item2.Contains(field)) {
                            isFind = true;
                            // A field repeated in the input list throws here, since Dictionary.Add
                            // rejects a duplicate key, so callers pass distinct fields.
                            map.Add(field, item.Item1);
                            break;
                        }
                    }
                    // A field found in no column list stops the whole search rather than being
                    // ignored.
                    if (!isFind) {
                        throw new ArgumentException(C.R("字段" + field + "找不到对应的Table"));
                    }
                }
            } else {
                // With no joined tables every field maps to the primary table without checking
                // that the column exists.
                foreach (var field in fields) {
                    map.Add(field, config2.PrimaryTableDef);
                }
            }
            return map;
        }

        /// <summary>
        /// 表字段映射
        /// </summary>
        private List<Tuple<TableDef, List<string>>> TableFieldMap {
            get {
                if (tableFieldMap == null) {
                    tableFieldMap = new List<Tuple<TableDef, List<string>>>();
                    // The first entry is the primary table with all vinventory property names.
                    tableFieldMap.Add(new Tuple<TableDef, List<string>>(config2.PrimaryTableDef, ReflectionTool.GetPropertyInfosFromCache(typeof(vinventory)).Select(n => n.Name).ToList()));
                    // Joined tables follow, each with the property names of the type it was
                    // registered under.
                    tableFieldMap.AddRange(typeTableMap.Select(n => new Tuple<TableDef, List<string>>(n.Value, ReflectionTool.GetPropertyInfosFromCache(n.Key).Select(m => m.Name).ToList())));
                }
                return tableFieldMap;
            }
        }

        /// <summary>
        /// 动态查询
        /// </summary>
        /// <param name="conditions">基础条件(表语法)</param>
        /// <param name="groupSetting">分组设置</param>
        /// <param name="page">分页设置</param>
        /// <returns>库存数据集</returns>
        public List<SCM.WMS7.Model.Models.vinventory> Search(
            List<ConditionItem> conditions,
            GroupRelationTableSetting groupSetting = null,
            PageInfo page = null) {
            //构建条件
            Dictionary<TableDef, List<ConditionItem>> tableConditions = new Dictionary<TableDef, List<ConditionItem>>();
            // Distinct is required because GetTableFieldMap throws on a repeated field, while
            // conditions may name one field several times.
            var fields = conditions.Select(n => n.Field).Distinct().ToList();
            var map = GetTableFieldMap(fields);
            foreach (var info in conditions) {
                // Fields of the same table resolve to the same TableDef object from the cached
                // map, so all their conditions collect under one key.
                TableDef tableDef = map[info.Field];
                if (!tableConditions.ContainsKey(tableDef)) {
                    tableConditions.Add(tableDef, new List<ConditionItem>());
                }
                tableConditions[tableDef].Add(info);
            }
            // Each table becomes one single-table setting. The value is converted with
            // Convert.ToString, the method is mapped by ToSerachMethod, and OrGroup is carried
            // into Group.
            List<IDynamicRepositoryConditionSetting> tableConditions2 = tableConditions.Select(m => new DynamicSignleTableRepositoryConditionSetting {
                TableName = m.Key.TableName,
                TableAlias = m.Key.TableAlias,
                ConditionSettings = m.Value.Select(n => new ConditionSetting {
                    Field = n.Field,
                    Op = n.Method.ToSerachMethod(),
                    Val = Convert.ToString(n.Value),
                    Group = n.OrGroup
                }).ToList()
            }).Cast<IDynamicRepositoryConditionSetting>().ToList();
            //查询
            return Search(tableConditions2, groupSetting, page);
        }

        /// <summary>
        /// 动态查询
        /// </summary>
        /// <param name="conditions">基础条件(非表语法)</param>
        /// <param name="groupSetting">分组设置(非表语法)</param>
        /// <param name="page">分页设置(表语法)</param>
        /// <returns>库存数据集</returns>
        public List<SCM.WMS7.Model.Models.vinventory> Search(
            List<IDynamicRepositoryConditionSetting> conditions,
            GroupRelationTableSetting groupSetting = null,
            PageInfo page = null) {
            // A null list is replaced so the helpers below always receive a list.
            if (conditions == null) {
                conditions = new List<IDynamicRepositoryConditionSetting>();
            }
            // No page info means an unpaged query.
            if (page == null) {
                page = new PageInfo { IsPaging = false };
            } else {
                // The sort mapping is rebuilt on each paged call that names a sort field,
                // replacing any earlier or default sort.
                if (!string.IsNullOrEmpty(page.SortField)) {
                    // The returned entries supply the field and direction for each sort column;
                    // their field names are resolved to tables just as condition fields are.
                    var list = CommonMethod.SplitSortField(page);
                    var map = GetTableFieldMap(list.Select(n => n.SortField).Distinct().ToList());
                    config2.SortFieldRelationTables = new List<FieldRelationTableSort>();
                    foreach (var info in list) {
                        TableDef tableDef = map[info.SortField];
                        config2.SortFieldRelationTables.Add(new FieldRelationTableSort {
                            Table = tableDef.TableName,
                            Alias = tableDef.TableAlias,
                            Field = info.SortField,
                            Direction = info.SortDirection,
                        });
                    }
                }
            }
            // These four settings are reset from the static config on every call, so grouping from
            // an earlier call does not carry over, unlike the sort and joined tables.
            config2.IsGroup = config.IsGroup;
            config2.ConstantFields = config.ConstantFields;
            config2.SelectFieldRelationTables = config.SelectFieldRelationTables;
            config2.SumFieldRelationTables = config.SumFieldRelationTables;
            if (groupSetting != null) {
                var fields = config2.SelectFieldRelationTables;
                var groupFields = groupSetting.GroupFields;
                var sumFields = groupSetting.SumFields;
                // Passing any groupSetting turns grouping on for this call, even when its field
                // lists are empty.
                config2.IsGroup = true;
                config2.ConstantFields = groupSetting.ConstantFields;
                // Grouping narrows this call's select list to only the group fields, starting
                // from the full base list each time. Group and sum fields
                // must be primary-table columns; others are silently dropped.
                config2.SelectFieldRelationTables = fields.Where(n => n.Table == config2.PrimaryTableDef.TableName && groupFields.Contains(n.Field)).ToList();
                // Without sum fields, the sum setting keeps the base value copied above.
                if (sumFields != null) {
                    config2.SumFieldRelationTables = fields.Where(n => n.Table == config2.PrimaryTableDef.TableName && sumFields.Contains(n.Field)).ToList();
                }
            }
            // List searches always go through the available-quantity helper; IncludeAvaialQty has
            // no effect here.
            AddAvailableQtyCondition(conditions);
            // The query runs with config2, so joined tables, grouping and the current sort are
            // applied.
            return RepositoryConditionUtil.Search<vinventory>(repo, conditions, config2, page);
        }

        /// <summary>
        /// 汇总数量
        /// </summary>
        /// <typeparam name="T">查询条件类型</typeparam>
        /// <param name="objCondition">查询条件</param>
        /// <param name="excludeFields">排除字段</param>
        /// <returns>汇总数量</returns>
        public InvSummayQty SearchSummaryQty<T>(T objCondition, params string[] excludeFields)
            where T : class, new() {
            //创建条件
            List<IDynamicRepositoryConditionSetting> conditions = BuildCondtions(objCondition, excludeFields);
            // Conditions built from the object cover only primary-table columns, matching the
            // summary config, which has no joins.
            return SearchSummaryQty(conditions);
        }

        /// <summary>
        /// 汇总时按可用库存统计
        /// </summary>
        public void IncludeAvaialQty() {
            // The flag is never cleared, so every later summary on this instance uses available
            // quantity.
            isIncludeAvaialQty = true;
        }

        /// <summary>
        /// 汇总数量
        /// </summary>
        /// <param name="conditions">查询条件(非表语法)</param>
        /// <returns>汇总数量</returns>
        public InvSummayQty SearchSummaryQty(List<IDynamicRepositoryConditionSetting> conditions) {
            if (conditions == null) {
                conditions = new List<IDynamicRepositoryConditionSetting>();
            }
            // The flag chooses between the available-quantity helper and the plain
            // inventory-quantity helper.
            if (isIncludeAvaialQty) {
                AddAvailableQtyCondition(conditions);
            } else {
                AddInvQtyCondition(conditions);
            }
            // The sum columns are the InvSummayQty property names that also exist as vinventory
            // columns; others are filtered out by the Where below.
            var sumFields = ReflectionTool.GetPropertyInfosFromCache(typeof(InvSummayQty)).Select(n => n.Name).ToList();
            // Built from the static config rather than config2, so joins, group settings and sorts
            // set on this instance do not apply to summaries.
            RepositoryConditionConfig c = new RepositoryConditionConfig {
                PrimaryTableDef = config.PrimaryTableDef,
                SelectFieldRelationTables = config.SelectFieldRelationTables,
                SortFieldRelationTables = config.SortFieldRelationTables, //默认排序设置
                SumFieldRelationTables = config.SelectFieldRelationTables.Where(n => sumFields.Contains(n.Field)).ToList()
            };
            // Sum is the statically imported RepositoryConditionUtil helper and maps the summed
            // columns into an InvSummayQty.
            return Sum<InvSummayQty>(repo, conditions, c);
        }

        /// <summary>
        /// 构造条件
        /// </summary>
        /// <typeparam name="T">查询条件类型</typeparam>
        /// <param name="objCondition">查询条件</param>
        /// <param name="excludeFields">排除字段</param>
        /// <returns>条件数据集</returns>
        private List<IDynamicRepositoryConditionSetting> BuildCondtions<T>(T objCondition, params string[] excludeFields)
            where T : class {
            // Only primary-table columns are eligible, so properties of T that match a joined
            // table's column are ignored.
            var allFields = config.SelectFieldRelationTables.Select(n => n.Field).ToArray();
            // Each property of T named like a vinventory column and not excluded becomes Field ==
            // value joined with AND. For example, a LOC property holding "A-01" yields LOC ==
            // "A-01". Entries whose string value CommonMethod.CheckIsNull flags are dropped.
            var conditionSettings = ReflectionTool
                .GetPropertyInfosFromCache(typeof(T))
                .Where(n => allFields.Contains(n.Name) && !excludeFields.Contains(n.Name))
                .Select(n => new ConditionSetting { Field = n.Name, Op = "==", Logic = "AND", Val = Convert.ToString(n.GetValue(objCondition)) })
                .Where(n => !CommonMethod.CheckIsNull(n.Val)).ToList();
            // All built conditions go into one setting on the literal table name vinventory, which
            // matches the primary table defined in the static constructor.
            List<IDynamicRepositoryConditionSetting> conditions = new List<IDynamicRepositoryConditionSetting> {
                new DynamicSignleTableRepositoryConditionSetting { TableName = "vinventory", ConditionSettings = conditionSettings }
            };
            return conditions;
        }

        /// <summary>
        /// 添加可用库存条件
        /// </summary>
        /// <param name="conditions">查询条件</param>
        private static void AddAvailableQtyCondition(List<IDynamicRepositoryConditionSetting> conditions) {
            // Uses the static primary table name, so the condition targets vinventory whatever
            // tables this instance has joined.
            AddDynamicInvAvailableQtyExpressionCondition(conditions, config.PrimaryTableDef.TableName, true);
        }

        /// <summary>
        /// 添加库存条件
        /// </summary>
        /// <param name="conditions">查询条件</param>
        private static void AddInvQtyCondition(List<IDynamicRepositoryConditionSetting> conditions) {
            // Same table targeting as the available-quantity helper, but calls the plain
            // inventory-quantity helper instead.
            AddDynamicInvQtyExpressionCondition(conditions, config.PrimaryTableDef.TableName);
        }
    }
}
