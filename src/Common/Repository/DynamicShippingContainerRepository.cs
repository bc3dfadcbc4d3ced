/*
 * Builds dynamic, optionally paged and grouped queries over shipping_container rows, with
 * shipping_container_detail and shipping_order joinable on request. A static base config fixes the
 * primary table and selects every shipping_container property. Each instance copies it into
 * config2, which the Include methods extend with joined tables. Each Search call then rewrites
 * config2 with sort, group and select settings before handing it to
 * RepositoryConditionUtil.Search. Condition and sort field names are resolved to a table by
 * matching them against the property names of the entity type registered for each table, and that
 * lookup list is cached on first use, so Include calls belong before the first search that touches
 * joined tables.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Common.Repository
{
    public class DynamicShippingContainerRepository
    {
        #region 初始化配置

        /// <summary>
        /// Shared by all instances and never changed after the static constructor; Search restores
        /// the group, constant, select and sum settings from it at the start of every call.
        /// </summary>
        private static readonly RepositoryConditionConfig config;
        /// <summary>
        /// Per-instance working config: it starts with the same PrimaryTableDef and list references
        /// as config, gains TableDefs from the Include methods, and is overwritten piece by piece
        /// by each Search call, so its sort and group state stays on the instance between calls.
        /// </summary>
        private RepositoryConditionConfig config2;
        CrudRepositoryBase repo;
        /// <summary>
        /// Maps the entity type of each joined table to its TableDef, giving TableFieldMap the
        /// property names to resolve fields by.
        /// </summary>
        Dictionary<Type, TableDef> typeTableMap;

        static DynamicShippingContainerRepository()
        {
            var primaryTableDef = new TableDef
            {
                TableName = "shipping_container",
            };
            // SortFieldRelationTables is not set here, so until a Search call supplies a sort
            // field the instance has no sort list of its own.
            config = new RepositoryConditionConfig
            {
                PrimaryTableDef = primaryTableDef,
                //示例：设置查询的字段
                SelectFieldRelationTables = typeof(shipping_container).
                GetPropertyInfosFromCache().Select(n => new FieldRelationTable { Table = primaryTableDef.TableName, Field = n.Name }).ToList(),

            };
        }

        public DynamicShippingContainerRepository(CrudRepositoryBase repo)
        {
            this.repo = repo;
            typeTableMap = new Dictionary<Type, TableDef>();
            // Only these three properties are copied, so config2.TableDefs starts empty, which
            // GetTableFieldMap treats as a single-table query that maps every field to
            // shipping_container.
            config2 = new RepositoryConditionConfig
            {
                PrimaryTableDef = config.PrimaryTableDef,
                SelectFieldRelationTables = config.SelectFieldRelationTables,
                SortFieldRelationTables = config.SortFieldRelationTables,

            };
        }

        #endregion 初始化配置

        #region 子表连接

        public void IncludeShippingContainerDetail()
        {
            // Joins detail rows to the primary table where both SHIPPING_CONTAINER_ID columns
            // match.
            IncludeTable<shipping_container_detail>(new TableDef
            {
                TableName = "shipping_container_detail",
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field="SHIPPING_CONTAINER_ID",
                            RelationTableName=config.PrimaryTableDef.TableName,
                            RelationField="SHIPPING_CONTAINER_ID",
                        }
                    },
            });
        }

        public void IncludeShippingOrder()
        {
            // The relation points at shipping_container_detail, whose join comes only from
            // IncludeShippingContainerDetail.
            IncludeTable<shipping_order>(new TableDef
            {
                TableName = "shipping_order",
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field="SHIPPING_ORDER_ID",
                            RelationTableName="shipping_container_detail",
                            RelationField="SHIPPING_ORDER_ID",
                        }
                    },
            });
        }

        void IncludeTable<T>(TableDef table)
        {
            if (config2.TableDefs == null)
            {
                config2.TableDefs = new List<TableDef>();
            }
            // The TableDef is appended before the type is recorded, so including the same type
            // twice makes Dictionary.Add throw ArgumentException with the table already added to
            // config2.TableDefs.
            config2.TableDefs.Add(table);
            typeTableMap.Add(typeof(T), table);
        }

        #endregion 子表连接

        #region 中文方法

        /// <summary>
        /// 从字段对应的cache中，获得当前字段属于哪一个表
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        Dictionary<string, TableDef> GetTableFieldMap(List<string> fields)
        {
            // Fields must be distinct, since a repeated name would make dic.Add throw; both
            // callers pass Distinct lists.
            var dic = new Dictionary<string, TableDef>();
            if (config2.TableDefs != null && config2.TableDefs.Count > 0)
            {
                foreach (var field in fields)
                {
                    bool isMapped = false;
                    // Tables are searched in TableFieldMap order, primary first, and the first
                    // whose entity type has a property of that name wins, so a column present on
                    // shipping_container and on a joined type resolves to shipping_container.
                    foreach (var item in TableFieldMap)
                    {
                        if (item.Item2.Contains(field))
                        {
                            isMapped = true;
                            dic.Add(field, item.Item1);
                            break;
                        }
                    }
                    if (!isMapped)
                    {
                        throw new ArgumentException(("字段" + field + "找不到对应的Table").R());
                    }
                }
            }
            else//单表间查询，直接使用主表进行映射
            {
                // With no joined tables, every field maps to the primary table without checking
                // that shipping_container has it.
                foreach (var field in fields)
                {
                    dic.Add(field, config2.PrimaryTableDef);
                }
            }

            return dic;
        }

        List<Tuple<TableDef, List<string>>> tableFieldMap;
        List<Tuple<TableDef, List<string>>> TableFieldMap
        {
            get
            {
                // Built once on first read and never refreshed, so tables included after the first
                // lookup are missing from field resolution; GetTableFieldMap reads it only when
                // TableDefs is non-empty, so the first build always follows at least one Include.
                if (tableFieldMap == null)
                {
                    tableFieldMap = new List<Tuple<TableDef, List<string>>>();

                    tableFieldMap.Add(new Tuple<TableDef, List<string>>(config2.PrimaryTableDef, typeof(shipping_container).GetPropertyInfosFromCache().Select(n => n.Name).ToList()));
                    tableFieldMap.AddRange(typeTableMap.Select(n => new Tuple<TableDef, List<string>>(n.Value, n.Key.GetPropertyInfosFromCache().Select(m => m.Name).ToList())));
                }
                return tableFieldMap;
            }
        }

        #endregion 中文方法

        /// <summary>
        /// 动态查询方法
        /// </summary>
        /// <param name="conditions">查询条件列表，可以为空</param>
        /// <param name="groupSetting">分组设置，为空表示不分组</param>
        /// <param name="page">分页设置，为空表示查询全部，页码，排序规则</param>
        /// <returns></returns>
        public List<shipping_container> Search(List<ConditionItem> conditions, GroupRelationTableSetting groupSetting = null, PageInfo page = null)
        {
            //table-fields mapping
            var map = new Dictionary<TableDef, List<ConditionItem>>();
            // A null conditions list is treated as empty, as the overload below does.
            conditions = conditions ?? new List<ConditionItem>();
            var tableMap = GetTableFieldMap(conditions.Select(n => n.Field).Distinct().ToList());
            foreach (var item in conditions)
            {
                var table = tableMap[item.Field];
                if (!map.ContainsKey(table))
                {
                    map.Add(table, new List<ConditionItem>());
                }
                map[table].Add(item);
            }

            // One setting per table: for example three conditions, two resolving to
            // shipping_container and one to shipping_container_detail, give two settings holding
            // two and one ConditionSettings. Each value is passed as a string through
            // Convert.ToString, and OrGroup becomes Group.
            return this.Search(map.Select(m => new DynamicSignleTableRepositoryConditionSetting
            {
                TableName = m.Key.TableName,
                TableAlias = m.Key.TableAlias,
                ConditionSettings = m.Value.Select(n => new ConditionSetting
                {
                    Field = n.Field,
                    Op = n.Method.ToSerachMethod(),//search的方法改为了枚举，需要进行转换，旧代码不用改，兼容升级
                    Val = Convert.ToString(n.Value),
                    Group = n.OrGroup,
                }).ToList(),
            }).Cast<IDynamicRepositoryConditionSetting>().ToList(), groupSetting, page);
        }

        public List<shipping_container> Search(List<IDynamicRepositoryConditionSetting> conditions, GroupRelationTableSetting groupSetting = null, PageInfo page = null)
        {
            if (conditions == null)
            {
                conditions = new List<IDynamicRepositoryConditionSetting>();
            }

            // A null page means no paging and no rebuilt sort list, so config2 keeps the sort
            // settings from the constructor or from an earlier call.
            if (page == null)
            {
                page = new PageInfo
                {
                    IsPaging = false,
                };
            }
            else if (!string.IsNullOrEmpty(page.SortField))
            {
                // SplitSortField yields one entry per sort field with its direction; each field is
                // resolved to its table the same way conditions are, and the sort list is replaced
                // rather than appended to.
                var pages = page.SplitSortField();
                var map = GetTableFieldMap(pages.Select(n => n.SortField).Distinct().ToList());
                config2.SortFieldRelationTables = new List<FieldRelationTableSort>();
                foreach (var item in pages)
                {
                    var table = map[item.SortField];
                    config2.SortFieldRelationTables.Add(new FieldRelationTableSort
                    {
                        Table = table.TableName,
                        Alias = table.TableAlias,
                        Field = item.SortField,
                        Direction = item.SortDirection,
                    });
                }
            }

            //GroupBy和Select的配置
            config2.IsGroup = config.IsGroup;
            // Resetting these from the static config on every call keeps grouping set by an
            // earlier call on this instance out of a call without groupSetting.
            config2.ConstantFields = config.ConstantFields;
            config2.SelectFieldRelationTables = config.SelectFieldRelationTables;
            config2.SumFieldRelationTables = config.SumFieldRelationTables;
            if (groupSetting != null)
            {
                // Captured before config2 is narrowed below, from the full base list each call.
                var selectFields = config2.SelectFieldRelationTables;
                var groupFields = groupSetting.GroupFields;
                var sumFields = groupSetting.SumFields;

                //DynamicRepositoryConditionConfig
                config2.IsGroup = true;
                config2.ConstantFields = groupSetting.ConstantFields;

                //groupBy逻辑
                config2.SelectFieldRelationTables = selectFields.Where(n => n.Table == config2.PrimaryTableDef.TableName && groupFields.Contains(n.Field)).ToList();
                if (sumFields != null)
                {
                    // Without SumFields the sum list stays as just reset from config.
                    config2.SumFieldRelationTables = selectFields.Where(n => n.Table == config2.PrimaryTableDef.TableName && sumFields.Contains(n.Field)).ToList();
                }
            }

            // The assembled config2, the per-table conditions and the page go to
            // RepositoryConditionUtil.Search, whose result is returned as is.
            return RepositoryConditionUtil.Search<shipping_container>(repo, conditions, config2, page);
        }
    }
}
