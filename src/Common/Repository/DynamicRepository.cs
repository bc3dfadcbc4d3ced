/*
 * Builds dynamic search settings for a table named after the entity type T and runs them through
 * RepositoryConditionUtil.Search on a CrudRepositoryBase. A static config is built once per T and
 * lists every property of T as a select field on the primary table. Each instance copies it into
 * its own config2, can add joined tables such as location, and each Search call rewrites parts of
 * config2 before handing it over. Search matches every condition or sort field to the table whose
 * properties contain it, groups conditions per table, and applies optional grouping and paging.
 * The condition-setting classes further down supply either per-table field conditions or raw SQL
 * expressions over inventory and pack columns.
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
using System.Linq;

namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>
    /// The name of T is used as the primary table name and its property names as column names, so
    /// T's properties must match the table's columns.
    /// </summary>
    public class DynamicRepository<T> where T : class
    {
        /// <summary>
        /// Shared by all instances for the same T and only written in the static constructor; each
        /// search restores config2's group, constant, select and sum settings from it.
        /// </summary>
        private static readonly RepositoryConditionConfig config;
        /// <summary>
        /// Per-instance working copy handed to the query. Table includes build up in it and each
        /// Search overwrites its sort, group and select settings, so the instance carries state
        /// from one call to the next.
        /// </summary>
        private RepositoryConditionConfig config2;
        private CrudRepositoryBase repo;
        static DynamicRepository()
        {
            // Every property of T becomes a select field tied to the primary table; a T with
            // properties SKU and QTY gives two fields, each with Table set to T's name.
            TableDef primaryTableDef = new TableDef() { TableName = typeof(T).Name };
            config = new RepositoryConditionConfig()
            {
                PrimaryTableDef = primaryTableDef,
                SelectFieldRelationTables = ReflectionTool.GetPropertyInfosFromCache(typeof(T)).Select(n => new FieldRelationTable()
                {
                    Table = primaryTableDef.TableName,
                    Field = n.Name
                }).ToList()
            };
        }
        public DynamicRepository(CrudRepositoryBase repo)
        {
            this.repo = repo;
            typeTableMap = new Dictionary<Type, TableDef>();
            // The static lists are shared by reference, not copied; later searches assign new
            // lists to config2 rather than editing these.
            config2 = new RepositoryConditionConfig()
            {
                PrimaryTableDef = config.PrimaryTableDef,
                SelectFieldRelationTables = config.SelectFieldRelationTables,
                SortFieldRelationTables = config.SortFieldRelationTables,
            };
        }
        /// <summary>
        /// Joins the location table on location.LOC equal to the primary table's locField, so
        /// condition and sort fields named after location properties resolve to it. Calling it
        /// twice on one instance throws, because typeTableMap.Add rejects a repeated type.
        /// </summary>
        public void IncludeLocation(string locField = "LOC")
        {
            IncludeTable<location>(new TableDef()
            {
                TableName = nameof(location),
                Relations = new List<TableRelation>
                {
                    new TableRelation
                    {
                        Field=WMS7.Model.Models.location.FIELD_CODE.LOC,
                        RelationTableName=config.PrimaryTableDef.TableName,
                        RelationField=locField
                    }
                }
            });
        }
        /// <summary>
        /// Records the join in two places: in config2.TableDefs for the query, and in typeTableMap
        /// so that field lookup can read the property names of Table. Include tables before the
        /// first search that resolves fields, because TableFieldMap builds its list only once.
        /// </summary>
        private void IncludeTable<Table>(TableDef table)
        {
            if (config2.TableDefs == null)
            {
                config2.TableDefs = new List<TableDef>();
            }
            config2.TableDefs.Add(table);
            typeTableMap.Add(typeof(Table), table);
        }

        /// <summary>
        /// Turns simple condition items into per-table settings. Each field is matched to its
        /// table, conditions are bucketed by table, and each bucket becomes one single-table
        /// setting that carries the table name and alias. With location included, one condition on
        /// a property of T and one on a property found only on location give two settings, one per
        /// table.
        /// </summary>
        public List<TDto> Search<TDto>(
            List<ConditionItem> conditions,
            GroupRelationTableSetting groupSetting = null,
            PageInfo page = null) where TDto : class, new()
        {
            // Every field of one table maps to the same TableDef object, so that table's
            // conditions land in a single bucket.
            Dictionary<TableDef, List<ConditionItem>> tableGroupConditionItemMap = new Dictionary<TableDef, List<ConditionItem>>();
            var tableFieldMap = GetTableFieldMap(conditions.Select(n => n.Field).ToList()); 
            foreach (var condition in conditions)
            {
                TableDef table = tableFieldMap[condition.Field];
                if (!tableGroupConditionItemMap.ContainsKey(table))
                {
                    tableGroupConditionItemMap.Add(table, new List<ConditionItem>());
                }
                tableGroupConditionItemMap[table].Add(condition);
            }
            return Search<TDto>(
                tableGroupConditionItemMap.Select(m => new DynamicSignleTableRepositoryConditionSetting
                {
                    TableName = m.Key.TableName,
                    TableAlias = m.Key.TableAlias,
                    ConditionSettings = m.Value.Select(n =>
                    {
                        // OrGroup is passed through as Group, and Convert.ToString turns a null
                        // value into an empty string.
                        return new ConditionSetting
                        {
                            Field = n.Field,
                            Op = n.Method.ToSerachMethod(),
                            Val = Convert.ToString(n.Value),
                            Group = n.OrGroup
                        };
                    }).ToList()
                }).Cast<IDynamicRepositoryConditionSetting>().ToList(), groupSetting, page);
        }

        /// <summary>
        /// Fills in defaults, rebuilds the sort and group settings on config2, then runs the query
        /// with these settings.
        /// </summary>
        public List<TDto> Search<TDto>(
            List<IDynamicRepositoryConditionSetting> conditions,
            GroupRelationTableSetting groupSetting = null,
            PageInfo page = null) where TDto : class, new()
        {
            if (conditions == null)
            {
                conditions = new List<IDynamicRepositoryConditionSetting>();
            }
            if (page == null)
            {
                // Without page info the search runs unpaged and keeps whatever sort settings
                // config2 already holds from an earlier call.
                page = new PageInfo() { IsPaging = false };
            }
            else
            {
                // Sort tables are resolved again on each paged search that names a sort field.
                if (!string.IsNullOrEmpty(page.SortField))
                {
                    //split sortfields
                    var sortFields = CommonMethod.SplitSortField(page);
                    // Sort fields go through the same table lookup as conditions, so when joins
                    // exist, a sort field that matches no table throws ArgumentException.
                    var tableFieldMap = GetTableFieldMap(sortFields.Select(n => n.SortField).ToList());
                    config2.SortFieldRelationTables = new List<FieldRelationTableSort>();
                    foreach (var pageInfoItem in sortFields)
                    {
                        // Each split sort item becomes one entry, kept in order, carrying its
                        // resolved table name, alias and its own direction.
                        var table = tableFieldMap[pageInfoItem.SortField];
                        config2.SortFieldRelationTables.Add(new FieldRelationTableSort()
                        {
                            Table = table.TableName,
                            Alias = table.TableAlias,
                            Field = pageInfoItem.SortField,
                            Direction = pageInfoItem.SortDirection
                        });
                    }
                }
            }

            // These four assignments undo any earlier grouped search; the sort settings above are
            // not restored here.
            config2.IsGroup = config.IsGroup;
            config2.ConstantFields = config.ConstantFields;
            config2.SelectFieldRelationTables = config.SelectFieldRelationTables;
            config2.SumFieldRelationTables = config.SumFieldRelationTables;
            if (groupSetting != null)
            {
                //重置config里的table field。body和group有区别，只保留group field
                var originSelectFieldRelationTables = config2.SelectFieldRelationTables;
                var groupFields = groupSetting.GroupFields;
                var sumFields = groupSetting.SumFields;
                // This changes config2 for this search only; the next search starts again from
                // the base settings.
                config2.IsGroup = true;
                config2.ConstantFields = groupSetting.ConstantFields;
                // Only fields of T named in GroupFields stay selected. With GroupFields {SKU, LOC}
                // and T having SKU, LOC and QTY, the select list shrinks to SKU and LOC.
                config2.SelectFieldRelationTables = originSelectFieldRelationTables.Where(n => n.Table == config2.PrimaryTableDef.TableName && groupFields.Contains(n.Field)).ToList();
                if (sumFields != null)
                {
                    // Sum fields are chosen the same way. When SumFields is null, the base sum
                    // settings restored above stay in place.
                    config2.SumFieldRelationTables = originSelectFieldRelationTables.Where(n => n.Table == config2.PrimaryTableDef.TableName && sumFields.Contains(n.Field)).ToList();
                }
            }
            return RepositoryConditionUtil.Search<TDto>(repo, conditions, config2, page, null, null);
        }
        /// <summary>
        /// Maps each field name to the table it belongs to. With no joined tables, every field maps
        /// to the primary table and nothing is checked. With joins, the primary table is tried
        /// first and then the joined ones, and the first table with a property of exactly that name
        /// wins, so a name found on both T and location resolves to T.
        /// </summary>
        private Dictionary<string, TableDef> GetTableFieldMap(List<string> fields)
        {
            Dictionary<string, TableDef> map = new Dictionary<string, TableDef>();
            if (config2.TableDefs != null && config2.TableDefs.Count > 0)
            {

                foreach (var field in fields)
                {
                    bool matched = false;
                    foreach (var tableField in TableFieldMap)
                    {
                        // The comparison is case-sensitive, because List<string>.Contains uses
                        // default string equality.
                        if (tableField.Item2.Contains(field))
                        {
                            matched = true;
                            map[field] = tableField.Item1;
                            break;
                        }
                    }
                    // An unknown field stops the whole search with ArgumentException instead of
                    // being skipped.
                    if (!matched)
                    {
                        throw new ArgumentException(C.R("字段" + field + "找不到对应的Table"));
                    }
                }
            }
            else
            {
                foreach (var field in fields)
                {
                    map[field] = config2.PrimaryTableDef;
                }
            }
            return map;
        }
        private List<Tuple<TableDef, List<string>>> tableFieldMap;
        /// <summary>
        /// Lazily built list of table and property-name pairs: first the primary table with T's
        /// properties, then one pair for each included type. It is cached on first read and never
        /// rebuilt.
        /// </summary>
        private List<Tuple<TableDef, List<string>>> TableFieldMap
        {
            get
            {
                if (tableFieldMap == null)
                {
                    tableFieldMap = new List<Tuple<TableDef, List<string>>>();
                    tableFieldMap.Add(new Tuple<TableDef, List<string>>(config2.PrimaryTableDef, ReflectionTool.GetPropertyInfosFromCache(typeof(T)).Select(n => n.Name).ToList()));
                    tableFieldMap.AddRange(typeTableMap.Select(n => new Tuple<TableDef, List<string>>(n.Value, ReflectionTool.GetPropertyInfosFromCache(n.Key).Select(m => m.Name).ToList())));
                }
                return tableFieldMap;
            }
        }
        private Dictionary<Type, TableDef> typeTableMap;

        /// <summary>
        /// Builds equality conditions from an example object. The method's T is separate from the
        /// class's T. Each property of objCondition whose name is also a select field of the
        /// class's T, and is not in excludeFields, becomes an AND == condition with its value as a
        /// string. Conditions whose value CommonMethod.CheckIsNull treats as null are dropped.
        /// </summary>
        private List<IDynamicRepositoryConditionSetting> BuildConditions<T>(T objCondition, params string[] excludeFields) where T : class
        {
            var allFields = config.SelectFieldRelationTables.Select(n => n.Field).ToArray();
           
            var conditions =  ReflectionTool.GetPropertyInfosFromCache(typeof(T))
                .Where(n => allFields.Contains(n.Name) && !excludeFields.Contains(n.Name))
                .Select(n => new ConditionSetting()
                {
                    Field = n.Name,
                    Op = "==",
                    Logic = "AND",
                    Val = Convert.ToString(n.GetValue(objCondition))
                }).Where(n => !CommonMethod.CheckIsNull(n.Val)).ToList();
            return new List<IDynamicRepositoryConditionSetting>
            {
                new DynamicSignleTableRepositoryConditionSetting
                {
                    // All conditions are placed under the vinventory table name, not under this
                    // repository's primary table.
                    TableName=nameof(vinventory),
                    ConditionSettings=conditions
                }
            };
        }

    }


    /// <summary>
    /// Field conditions for one table. Tables reports the alias when one is set and the table name
    /// otherwise, and builds a new list on each read.
    /// </summary>
    public class DynamicSignleTableRepositoryConditionSetting : IDynamicRepositoryConditionSetting
    {
        public string TableName { get; set; }
        public string TableAlias { get; set; }
        public List<string> Tables => new List<string> { string.IsNullOrEmpty(TableAlias) ? TableName : TableAlias };
        public List<ConditionSetting> ConditionSettings { get; set; }


    }

    /// <summary>
    /// Base for conditions given as a raw SQL expression, together with the table names that
    /// expression refers to.
    /// </summary>
    public abstract class DynamicExpressionConditionSetting : IDynamicRepositoryConditionSetting
    {
        public abstract string Expression { get; }
        public abstract List<string> Tables { get; }
    }

    /// <summary>
    /// Matches inventory rows whose pallet fill ratio is below a percentage threshold. Init must
    /// run before Tables or Expression is read; until then every table name is null.
    /// </summary>
    public class DynamicInvLpnFullLoadratioExpressionConditionSetting : DynamicExpressionConditionSetting
    {
        private string invTableName;
        private string invLotTableName;
        private string casePackTableName;
        private string lpnPackTableName;
        private decimal lpnFullLoadratioSetting;
        public void Init(
            decimal lpnFullLoadratioSetting,
            string invTableName = nameof(inv_lot_loc_lpn_case),
            string invLotTableName = nameof(lot_attribute),
            string casePackTableName = "PD3",
            string lpnPackTableName = "PD4"
            )
        {
            // An empty name is rejected as well as null, and both throw ArgumentNullException.
            if (string.IsNullOrEmpty(invTableName))
            {
                throw new ArgumentNullException(nameof(invTableName));
            }
            if (string.IsNullOrEmpty(invLotTableName))
            {
                throw new ArgumentNullException(nameof(invLotTableName));
            }
            if (string.IsNullOrEmpty(casePackTableName))
            {
                throw new ArgumentNullException(nameof(casePackTableName));
            }
            if (string.IsNullOrEmpty(lpnPackTableName))
            {
                throw new ArgumentNullException(nameof(lpnPackTableName));
            }
            this.invTableName = invTableName.ToUpper();//mysql is case-sensetive,always use uppercase
            this.invLotTableName = invLotTableName.ToUpper();
            this.casePackTableName = casePackTableName.ToUpper();
            this.lpnPackTableName = lpnPackTableName.ToUpper();
            this.lpnFullLoadratioSetting = lpnFullLoadratioSetting;
        }
        public override List<string> Tables => new List<string> { invTableName, invLotTableName, casePackTableName, lpnPackTableName };
        /// <summary>
        /// Available quantity is INV_QTY minus allocated, picked, putaway, hold and takeup
        /// quantities, divided by the units on a full pallet: pack qty × pallet TI × pallet HI. If
        /// any of those three is not positive, the ratio becomes 10, which fails the test unless
        /// the setting is above 1000. The setting is a percentage, so 80 gives 0.8. A row with 40
        /// available, pack qty 10, TI 4 and HI 2 has a ratio of 40/80 = 0.5 and matches.
        /// </summary>
        public override string Expression =>
            $"(CASE WHEN {casePackTableName}.{mh_uom.FIELD_CODE.PACK_QTY} > 0 AND  {lpnPackTableName}.{mh_uom.FIELD_CODE.PALLET_TI} > 0 AND {lpnPackTableName}.{mh_uom.FIELD_CODE.PALLET_HI} > 0 THEN ({invTableName}.INV_QTY - {invTableName}.ALLOCATED_QTY - {invTableName}.PICKED_QTY - {invTableName}.PUTAWAY_QTY - {invTableName}.HOLD_QTY - {invTableName}.TAKEUP_QTY)/ ({casePackTableName}.{mh_uom.FIELD_CODE.PACK_QTY} * {lpnPackTableName}.{mh_uom.FIELD_CODE.PALLET_TI} * {lpnPackTableName}.{mh_uom.FIELD_CODE.PALLET_HI}) ELSE {10} END) < {lpnFullLoadratioSetting / 100}";
    }
    /// <summary>
    /// Matches rows whose available quantity is positive.
    /// </summary>
    public class DynamicInvAvailableQtyExpressionConditionSetting : DynamicExpressionConditionSetting
    {
        private string invTableName;
        private bool hasAvailaleQtyField;
        public void Init(string invTableName = nameof(inv_lot_loc_lpn_case))
        {
            if (string.IsNullOrEmpty(invTableName))
            {
                throw new ArgumentNullException(nameof(invTableName));
            }
            this.invTableName = invTableName.ToUpper();//mysql is case-sensetive,always use uppercase
        }
        public override List<string> Tables => new List<string> { invTableName };
        /// <summary>
        /// When HasAvailaleQtyField is set, a stored AVAILABLE_QTY column is tested; otherwise the
        /// same difference as in the load-ratio expression is computed inline. The flag starts as
        /// false and Init does not change it.
        /// </summary>
        public override string Expression =>
            hasAvailaleQtyField? $"({invTableName}.AVAILABLE_QTY) > 0" : $"({invTableName}.INV_QTY - {invTableName}.ALLOCATED_QTY - {invTableName}.PICKED_QTY - {invTableName}.PUTAWAY_QTY - {invTableName}.HOLD_QTY - {invTableName}.TAKEUP_QTY) > 0";

        public bool HasAvailaleQtyField { get => hasAvailaleQtyField; set => hasAvailaleQtyField = value; }
    }
    /// <summary>
    /// Matches rows with positive on-hand INV_QTY, without subtracting allocated, picked or held
    /// quantities.
    /// </summary>
    public class DynamicInvQtyExpressionConditionSetting : DynamicExpressionConditionSetting
    {
        private string invTableName;
        public void Init(string invTableName = nameof(inv_lot_loc_lpn_case))
        {
            if (string.IsNullOrEmpty(invTableName))
            {
                throw new ArgumentNullException(nameof(invTableName));
            }
            this.invTableName = invTableName.ToUpper();//mysql is case-sensetive,always use uppercase
        }
        public override List<string> Tables => new List<string> { invTableName };
        public override string Expression =>
            $"({invTableName}.INV_QTY) > 0";
    }
}
