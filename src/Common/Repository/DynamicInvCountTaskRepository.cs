/*
 * Builds a dynamic search configuration rooted at inv_count and uses it to fetch inventory count
 * task ids. Init rebuilds the configuration, always links inv_count_detail, then adds SKU,
 * location and location-area tables as the TableKind asks, while order or customer tables make it
 * throw a BusinessException. Two flags stop the detail and location tables from being added twice
 * when several include paths need them. GetTaskIds searches with this configuration, so Init must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;

namespace SCM.WMS7.Service.Common.Repository
{
    public class DynamicInvCountTaskRepository
    {
        private RepositoryConditionConfig config;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Guards so IncludeDetail and IncludeLocation add their table at most once per
        /// configuration.
        /// </summary>
        private bool isIncludeDetail = false;
        private bool isIncludeLoc = false;

        public DynamicInvCountTaskRepository(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(TableKind tables)
        {
            // Reset because config is replaced below; stale flags would make a second Init skip
            // adding detail and location to the new config.
            isIncludeDetail = false;
            isIncludeLoc = false;

            TableDef major = new TableDef { TableName = "inv_count" };
            // Task ids come from inv_count_detail.INVCOUNT_TASK_ID aliased TASK_ID; the same field
            // is counted as TASK_LINE_COUNT and used for sorting.
            config = new RepositoryConditionConfig()
            {
                PrimaryTableDef = major,
                SelectFieldRelationTables = new List<FieldRelationTable>()
                {
                    new FieldRelationTable()
                    {
                        Table = "inv_count_detail",
                        Field = "INVCOUNT_TASK_ID",
                        FieldAlias = "TASK_ID"
                    },
                },
                CountFieldRelationTables = new List<FieldRelationTable>()
                {
                    new FieldRelationTable()
                    {
                        Table = "inv_count_detail",
                        Field = "INVCOUNT_TASK_ID",
                        FieldAlias = "TASK_LINE_COUNT"
                    }
                },
                SortFieldRelationTables = BuildOrderBy(),
            };

            // Added unconditionally because the select, count and sort fields above all read from
            // the detail table.
            IncludeDetail();

            // A null TableKind leaves only inv_count and its detail. Order tables are handled
            // before SKU tables, so any order table throws before a SKU table is added.
            if (tables != null)
            {
                IncludeOrder(tables.OrderTables.ToList());
                IncludeSku(tables.SkuTables.ToList());

                // Example: a location table plus a location-area table add location once, because
                // IncludeLocationArea's own IncludeLocation call then returns early.
                if (tables.LocationTables.Count > 0)
                {
                    IncludeLocation();
                }

                if (tables.LocationAreaTables.Count > 0)
                {
                    IncludeLocationArea();
                }

                if (tables.CustomerTables.Count > 0)
                {
                    IncludeCustomer();
                }
            }
        }


        /// <summary>
        /// Links the detail table, named by the uppercased entity type, to the primary table on
        /// INVCOUNT_ID and switches on grouping.
        /// </summary>
        private void IncludeDetail()
        {
            if (isIncludeDetail)
            {
                return;
            }

            isIncludeDetail = true;
            Type detailT = typeof(inv_count_detail);
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = detailT.Name.ToUpper(),
                Relations = new List<TableRelation>()
                {
                    new TableRelation()
                    {
                        Field = "INVCOUNT_ID", RelationTableName = config.PrimaryTableDef.TableName,
                        RelationField = "INVCOUNT_ID"
                    }
                }
            });
            if (!config.IsGroup) config.IsGroup = true;
        }

        #region 客户

        /// <summary>
        /// Customer conditions are rejected: any customer table makes Init throw a
        /// BusinessException.
        /// </summary>
        public void IncludeCustomer()
        {
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("盘点不支持客户条件");
        }

        #endregion

        #region 订单

        private void IncludeOrder(List<Type> types)
        {
            foreach (Type t in types)
            {
                IncludeOrder(t);
            }
        }

        /// <summary>
        /// Each order table throws at once, so Init accepts only an empty order list.
        /// </summary>
        private void IncludeOrder(Type t)
        {
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("盘点不支持订单条件");
        }

        #endregion

        #region 货品

        private void IncludeSku(List<Type> types)
        {
            foreach (Type t in types)
            {
                IncludeSku(t);
            }
        }

        /// <summary>
        /// Ensures the detail table first, then links the SKU table's OWNER_ID and SKU_ID to the
        /// detail's SKU_OWNER_ID and SKU_ID.
        /// </summary>
        private void IncludeSku(Type t)
        {
            IncludeDetail();

            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = t.Name,
                Relations = new List<TableRelation>()
                {
                    new TableRelation()
                    {
                        Field = "OWNER_ID", RelationTableName = "inv_count_detail", RelationField = "SKU_OWNER_ID"
                    },
                    new TableRelation()
                    {
                        Field = "SKU_ID", RelationTableName = "inv_count_detail", RelationField = "SKU_ID"
                    }
                }
            });
        }

        #endregion

        #region 货位

        /// <summary>
        /// IncludeDetail runs before the flag check because location links by LOC to the detail
        /// table.
        /// </summary>
        private void IncludeLocation()
        {
            IncludeDetail();
            if (isIncludeLoc)
            {
                return;
            }

            isIncludeLoc = true;
            Type locationT = typeof(location);
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = locationT.Name,
                Relations = new List<TableRelation>()
                {
                    new TableRelation()
                    {
                        Field = "LOC", RelationTableName = "inv_count_detail", RelationField = "LOC"
                    }
                }
            });
        }

        #endregion

        #region 货位区域

        /// <summary>
        /// Area filtering reaches detail rows through location: v_area_detail_distinct links by
        /// ZONE_ID to location, so detail and location are ensured first.
        /// </summary>
        private void IncludeLocationArea()
        {
            IncludeDetail();
            IncludeLocation();
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = typeof(v_area_detail_distinct).Name,
                Relations = new List<TableRelation>()
                {
                    new TableRelation()
                    {
                        Field = "ZONE_ID", RelationTableName = "location", RelationField = "ZONE_ID"
                    }
                }
            });
        }
        #endregion

        private List<FieldRelationTableSort> BuildOrderBy()
        {
            return new List<FieldRelationTableSort>()
            {
                new FieldRelationTableSort()
                {
                    Table = nameof(inv_count_detail).ToUpper(),
                    Field = "INVCOUNT_TASK_ID",
                },
            };
        }

        /// <summary>
        /// Runs the configured search with the caller's where clause, optional paging and optional
        /// having clause, mapping rows to TaskId.
        /// </summary>
        public List<TaskId> GetTaskIds(string where, PageInfo pageInfo = null, string havingWhere = null)
        {
            return RepositoryConditionUtil.Search<TaskId>(repo, null, config, pageInfo, where, havingWhere);
        }
    }
}
