/*
 * Collects wave pick task ids through a dynamic query rooted at wave_pick_task that selects
 * TASK_ID and TASK_LINE_COUNT, sorted by TASK_ID. TableKind records, by table name, which related
 * tables a caller needs. Init then rebuilds config from scratch and joins those tables, each
 * through wave_pick_task_detail, which is joined once and switches the query to grouping.
 * GetTaskIds passes config, a raw where clause and an optional having clause to
 * RepositoryConditionUtil.Search and returns the TASK_ID of each row. Init must run before
 * GetTaskIds, since config is only created there.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Common.Repository
{
    public class DynamicWavePickTaskRepository
    {
        #region 初始化配置

        /// <summary>
        /// Null until Init; every Init call replaces it wholesale, and joins are added to it
        /// through RepositoryConditionUtil.IncludeTable.
        /// </summary>
        RepositoryConditionConfig config;
        CrudRepositoryBase repo;
        /// <summary>
        /// These guards keep wave_pick_task_detail and location from being joined more than once
        /// into the current config.
        /// </summary>
        bool isIncludeDetail;
        bool isIncludeLoc;
        public DynamicWavePickTaskRepository(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <param name="tables">要关联的表类型，用于最后动态重构Linq表达式</param>
        public void Init(TableKind tables)
        {
            //初始化标志
            isIncludeDetail = false;
            // Reset together with config: a stale true flag would make IncludeDetail or
            // IncludeLocation skip joining into the fresh config.
            isIncludeLoc = false;

            var primaryTableDef = new TableDef
            {
                TableName = "wave_pick_task",
            };
            config = new RepositoryConditionConfig
            {
                PrimaryTableDef = primaryTableDef,
                //查询的字段
                SelectFieldRelationTables = new List<FieldRelationTable>
                {
                    new FieldRelationTable { Table = "wave_pick_task", Field = "TASK_ID" },
                    new FieldRelationTable { Table = "wave_pick_task", Field = "TASK_LINE_COUNT" },
                },
            };
            //排序的字段
            config.SortFieldRelationTables = BuildOrderBy();

            // A null tables leaves a single-table query with no detail join and no grouping.
            if (tables != null)
            {
                // Order, detail and SKU sets add one join per listed type; for location, area and
                // customer only a non-empty set matters, since each of those joins a fixed table.
                IncludeOrder(tables.OrderTables.ToList());
                IncludeOrderDetail(tables.DetailTables.ToList());
                IncludeSku(tables.SkuTables.ToList());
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
                    // IncludeCustomer also joins shipping_trade_partner itself, so customer does
                    // not depend on OrderTables containing it.
                    IncludeCustomer();
                }
            }
        }

        /// <summary>
        /// 子表连接
        /// </summary>
        void IncludeDetail()
        {
            // Every other include calls this, so the detail join is added once, ahead of the first
            // table that relates to it.
            if (isIncludeDetail)
            {
                return;
            }
            isIncludeDetail = true;

            var t = typeof(wave_pick_task_detail);
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = t.Name,
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field="TASK_ID",
                            RelationTableName=config.PrimaryTableDef.TableName,
                            RelationField="TASK_ID",
                        }
                    },
            });
            //当include子表的时候，需要改用最外层的GroupBy，否则会报错：The required column 'Key' was not present in the results of a 'SELECT' statement.
            if (!config.IsGroup)
            {
                config.IsGroup = true;
            }
        }

        public void IncludeCustomer()
        {
            //考虑到Customer需要先连接shipping_trade_partner表，假如Shipping_Order之前没有连接过，
            //那么在AddWhere的时候，可能会先添加Customer的where而后再添加Order的连接
            //为了解决这一问题，在添加Customer之前，强制添加一次shipping_trade_partner，确保连接顺序正常
            IncludeOrder(new List<Type> { typeof(shipping_trade_partner) });
            // Customer rows match on CUSTOMER_ID against shipping_trade_partner, the order table
            // joined just above.
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = "customer",
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field="CUSTOMER_ID",
                            RelationTableName="shipping_trade_partner",
                            RelationField="CUSTOMER_ID",
                        }
                    },
            });

        }

        void IncludeOrder(List<Type> types)
        {
            foreach (var item in types)
            {
                IncludeOrder(item);
            }
        }

        /// <summary>
        /// Has no once-only flag; each call passes a new TableDef for the given type to
        /// IncludeTable.
        /// </summary>
        void IncludeOrder(Type t)
        {
            IncludeDetail();

            string field = null;
            // shipping_process links by its ORDER_ID column and every other order table by
            // SHIPPING_ORDER_ID; for example AddTable("shipping_process") makes Init join
            // shipping_process.ORDER_ID to wave_pick_task_detail.SHIPPING_ORDER_ID.
            if (t == typeof(shipping_process))
            {
                field = "ORDER_ID";
            }

            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = t.Name,
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field=field??"SHIPPING_ORDER_ID",
                            RelationTableName="wave_pick_task_detail",
                            RelationField="SHIPPING_ORDER_ID",
                        }
                    },
            });
        }

        void IncludeOrderDetail(List<Type> types)
        {
            foreach (var t in types)
            {
                IncludeDetail();
                // An order line table joins the task line it belongs to: order id plus line id.
                RepositoryConditionUtil.IncludeTable(config, new TableDef
                {
                    TableName = t.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation { Field = "SHIPPING_ORDER_ID", RelationTableName = "wave_pick_task_detail", RelationField = "SHIPPING_ORDER_ID" },
                        new TableRelation { Field = "LINE_ID", RelationTableName = "wave_pick_task_detail", RelationField = "ORDER_LINE_ID" },
                    },
                });
            }
        }

        void IncludeSku(List<Type> types)
        {
            foreach (var item in types)
            {
                IncludeSku(item);
            }
        }

        void IncludeSku(Type t)
        {
            IncludeDetail();

            // SKU tables match task lines on the pair OWNER_ID and SKU_ID, so a SKU id is matched
            // within its owner.
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = t.Name,
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field="OWNER_ID",
                            RelationTableName="wave_pick_task_detail",
                            RelationField="OWNER_ID",
                        },
                        new TableRelation
                        {
                            Field="SKU_ID",
                            RelationTableName="wave_pick_task_detail",
                            RelationField="SKU_ID",
                        },
                    },
            });

        }

        void IncludeLocation()
        {
            IncludeDetail();
            // IncludeDetail runs before the flag check, so the detail join is in place even on an
            // early return; the flag stops IncludeLocationArea's own call from adding location
            // again after Init has.
            if (isIncludeLoc)
            {
                return;
            }
            isIncludeLoc = true;

            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = typeof(location).Name,
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field = "LOC",
                            RelationTableName = "wave_pick_task_detail",
                            RelationField = "PICK_LOC",
                        }
                    },
            });

        }

        void IncludeLocationArea()
        {
            IncludeDetail();
            IncludeLocation();

            // The area view hangs off location through ZONE_ID, which is why IncludeLocation comes
            // first; the chain is task to detail on TASK_ID, detail to location on PICK_LOC and
            // LOC, location to area on ZONE_ID.
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = typeof(v_area_detail_distinct).Name,
                Relations = new List<TableRelation>
                    {
                        new TableRelation
                        {
                            Field="ZONE_ID",
                            RelationTableName=typeof(location).Name,
                            RelationField="ZONE_ID",
                        }
                    },
            });
        }

        /// <summary>
        /// Reads config.PrimaryTableDef, so it only works once Init has assigned config.
        /// </summary>
        List<FieldRelationTableSort> BuildOrderBy()
        {
            return new List<FieldRelationTableSort> {
                    new FieldRelationTableSort { Table = config.PrimaryTableDef.TableName, Field = "TASK_ID" }
                };
        }
        #endregion

        /// <summary>
        /// 根据Where条件查询任务ID列表，不能select
        /// </summary>
        /// <param name="where"></param>
        /// <param name="pageInfo"></param>
        /// <param name="havingWhere"></param>
        /// <returns></returns>
        public List<string> GetTaskIds(string where, PageInfo pageInfo = null, string havingWhere = null)
        {
            // Conditions are passed as null, so filtering comes only from the where and
            // havingWhere strings; pageInfo may be null.
            return RepositoryConditionUtil.Search<TaskId>(repo, null, config, pageInfo, where, havingWhere).Select(n => n.TASK_ID).ToList();
        }
    }

    /// <summary>
    /// Row shape for GetTaskIds, matching the two columns Init selects; only TASK_ID reaches
    /// callers.
    /// </summary>
    public class TaskId
    {
        public string TASK_ID { get; set; }

        public decimal? TASK_LINE_COUNT { get; set; }
    }

    /// <summary>
    /// 标记要连接的表类型
    /// </summary>
    public class TableKind
    {
        /// <summary>
        /// All six sets start empty, so Init can read Count and ToList without null checks, and a
        /// TableKind with nothing added joins no extra tables.
        /// </summary>
        public TableKind()
        {
            OrderTables = new HashSet<Type>();
            DetailTables = new HashSet<Type>();
            SkuTables = new HashSet<Type>();
            CustomerTables = new HashSet<Type>();
            LocationTables = new HashSet<Type>();
            LocationAreaTables = new HashSet<Type>();

        }

        /// <summary>
        /// 通过名字添加要连接的表类型
        /// </summary>
        /// <param name="tableName"></param>
        public void AddTable(string tableName)
        {
            // Upper-cased before matching, so "sku_udf" and "SKU_UDF" both add typeof(sku_udf) to
            // SkuTables; a null name throws here, repeats are ignored by the HashSet, and unknown
            // names fall to default and are dropped.
            tableName = tableName.ToUpper();
            switch (tableName)
            {
                case "SHIPPING_ORDER":
                    OrderTables.Add(typeof(shipping_order)); break;
                case "SHIPPING_PROCESS":
                    OrderTables.Add(typeof(shipping_process)); break;
                case "SHIPPING_TRADE_PARTNER":
                    OrderTables.Add(typeof(shipping_trade_partner)); break;
                case "SHIPPING_TRANSPORT":
                    OrderTables.Add(typeof(shipping_transport)); break;
                case "SHIPPING_UDF":
                    OrderTables.Add(typeof(shipping_udf)); break;
                case "SHIPPING_ORDER_DETAIL":
                    DetailTables.Add(typeof(shipping_order_detail)); break;
                case "SHIPPING_DETAIL_LOT":
                    DetailTables.Add(typeof(shipping_detail_lot)); break;
                case "SHIPPING_DETAIL_UDF":
                    DetailTables.Add(typeof(shipping_detail_udf)); break;
                case "SKU":
                    SkuTables.Add(typeof(sku)); break;
                case "SKU_RULE":
                    SkuTables.Add(typeof(sku_rule)); break;
                case "SKU_UDF":
                    SkuTables.Add(typeof(sku_udf)); break;
                case "SKU_ALIAS":
                    SkuTables.Add(typeof(sku_alias)); break;
                case "CUSTOMER":
                    CustomerTables.Add(typeof(customer)); break;
                case "LOCATION":
                    LocationTables.Add(typeof(location)); break;
                case "V_AREA_DETAIL_DISTINCT":
                    LocationAreaTables.Add(typeof(v_area_detail_distinct)); break;
                default:
                    break;
            }
        }

        public HashSet<Type> OrderTables { get; set; }
        public HashSet<Type> DetailTables { get; set; }
        public HashSet<Type> SkuTables { get; set; }
        public HashSet<Type> CustomerTables { get; set; }
        public HashSet<Type> LocationTables { get; set; }
        public HashSet<Type> LocationAreaTables { get; set; }
    }
}
