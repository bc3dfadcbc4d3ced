/*
 * Builds the SQL that fetches candidate rows for making pick tasks from a wave. The factory picks
 * a subclass from the rule's bill type and execute mode. Init stores the rule detail and order ids
 * and resets the WHERE buffer and the table register. GetSql must run after Init: it gathers
 * order, detail, constraint and location conditions and records the extra tables those conditions
 * name. It then rebuilds the join config from the primary order table, its related tables,
 * location and area, plus only the recorded order, detail, SKU and customer tables. Subclasses
 * supply the detail columns, joins and filters.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Interface;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.Repository.WavePickTaskRepository
{
    /// <summary>
    /// 波次生成任务查询仓储
    /// </summary>
    public abstract partial class WavePickTaskRepositoryBase
    {
        /// <summary>
        /// Rebuilt by InitConfig on each IncludeTable pass; subclasses add select fields and joins
        /// to this object.
        /// </summary>
        protected RepositoryConditionConfig config;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Set by Init; supplies the constraint ids and the area, zone and location filters.
        /// </summary>
        private generate_task_rule_detail taskRuleDetail;
        private IConstraintService constraintService;
        /// <summary>
        /// Holds the WHERE text; Init creates it and AppendWhere writes to it.
        /// </summary>
        private StringBuilder sqlCondition;
        /// <summary>
        /// Tables named by conditions, sorted by AddTable into order, detail, SKU and customer
        /// groups for IncludeTable.
        /// </summary>
        private TableKind tables;

        protected WavePickTaskRepositoryBase(IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.constraintService = unity.Resolve<IConstraintService>();
        }
        #region 波次单
        /// <summary>
        /// 波次单单号
        /// 
        /// </summary>
        protected List<string> orderIds;

        #endregion
        #region sql构建

        /// <summary>
        /// 订单头筛选
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        protected virtual List<ConditionItem> BuildOrderDataConditions(List<ConditionItem> conditions)
        {
            
            // Only the first id is used, as the WAVE_ID; an empty list makes First() throw
            // InvalidOperationException.
            conditions.Add(new ConditionItem() { Field = "SHIPPING_ORDER.WAVE_ID", Method = QueryMethod.Equal, Value = orderIds.First() });
            return conditions;

        }
        /// <summary>
        /// 明细筛选
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        protected abstract List<ConditionItem> BuildDetailDataConditions(List<ConditionItem> conditions);
        /// <summary>
        /// 约束查询构建
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        private List<ConditionItem> BuildConstraintsConditions(List<ConditionItem> conditions)
        {
            //约束id
            var constraintIds = new List<string> { 
                taskRuleDetail.OUTBOUND_CONSTRAINT_ID, 
                taskRuleDetail.ORDER_CONSTRAINT_ID, 
                taskRuleDetail.SKU_CONSTRAINT_ID, 
                taskRuleDetail.CUSTOMER_CONSTRAINT_ID, 
                taskRuleDetail.LOCATION_CONSTRAINT_ID,
                taskRuleDetail.CONSTRAINTS_ID,
            };

            // Any constraint slot on the rule may be blank, so null and empty ids are dropped
            // before the lookup.
            constraintIds.RemoveAll(x => string.IsNullOrEmpty(x));
            // Detail rows are grouped by CONSTRAINT_ID so each constraint's rows are turned into
            // conditions together.
            var constraintInfos = this.constraintService.GetDetailsByIds(constraintIds).GroupBy(x => x.CONSTRAINT_ID).ToDictionary(x => x.Key, x => x.ToList());
            foreach (var constraintId in constraintInfos.Keys)
            {
                // Each constraint's items are appended to the shared list alongside the order and
                // detail filters.
                conditions.AddRange(constraintInfos[constraintId].ToRuleSetValue(true)
                    .ToSearchQuery().Items);
            }
            return conditions;
        }
        private List<ConditionItem> BuildLocConditions(List<ConditionItem> conditions)
        {
            // With no rule detail, no location filters are added.
            if (taskRuleDetail!=null)
            {
                // Rule fields hold comma-separated codes; for example "A1,A2" becomes an In over
                // the two values A1 and A2.
                if (!string.IsNullOrEmpty(taskRuleDetail.AREA_ID))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "V_AREA_DETAIL_DISTINCT.AREA_ID",
                        Method = QueryMethod.In,
                        Value = taskRuleDetail.AREA_ID.Split(","),
                    });
                }
                // OTHER_AREA_ID is the exclusion list for the same column, so both can apply at
                // once.
                if (!string.IsNullOrEmpty(taskRuleDetail.OTHER_AREA_ID))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "V_AREA_DETAIL_DISTINCT.AREA_ID",
                        Method = QueryMethod.NotIn,
                        Value = taskRuleDetail.OTHER_AREA_ID.Split(","),
                    });
                }
                if (!string.IsNullOrEmpty(taskRuleDetail.ZONE_ID))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "LOCATION.ZONE_ID",
                        Method = QueryMethod.In,
                        Value = taskRuleDetail.ZONE_ID.Split(","),
                    });
                }
                // Zones get the same include and exclude pair as areas; category and usage below
                // only include.
                if (!string.IsNullOrEmpty(taskRuleDetail.OTHER_ZONE_ID))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "LOCATION.ZONE_ID",
                        Method = QueryMethod.NotIn,
                        Value = taskRuleDetail.OTHER_ZONE_ID.Split(","),
                    });
                }
                if (!string.IsNullOrEmpty(taskRuleDetail.LOC_CATEGORY_SC))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "LOCATION.LOC_CATEGORY_SC",
                        Method = QueryMethod.In,
                        Value = taskRuleDetail.LOC_CATEGORY_SC.Split(","),
                    });
                }
                if (!string.IsNullOrEmpty(taskRuleDetail.LOC_USAGE_SC))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "LOCATION.LOC_USAGE_SC",
                        Method = QueryMethod.In,
                        Value = taskRuleDetail.LOC_USAGE_SC.Split(","),
                    });
                }
            }
            return conditions;
        }
        #endregion


        /// <summary>
        /// 初始化拣货数据
        /// </summary>
        /// <param name="ruleDetail"></param>
        public void Init(generate_task_rule_detail ruleDetail, List<string> orderIds)
        {
            // Init must run before GetSql, since BuildSqlWhere and AddTable use the buffer and
            // register created here.
            taskRuleDetail = ruleDetail;
            // A new buffer keeps WHERE text from an earlier Init out of the next query.
            sqlCondition = new StringBuilder();
            tables = new TableKind();
            this.orderIds = orderIds;
        }
        public string GetSql()
        {
            // Must come before IncludeTable: AddTable, called from here, fills the table register
            // that IncludeTable reads to add joins.
            BuildSqlWhere();
            IncludeTable();
            //打印查询语句
            var searchSql = RepositoryConditionUtil.GetSql<WavePickTaskReturn>(repo, null, config, new PageInfo
            {
                PageSize = 9999
            }, sqlCondition.ToString());
            // The full SQL is logged on each call.
            LogEx.LogInfo("生成拣货任务查询数据SQL:" + searchSql);

            return searchSql;
        }
        #region SQL构建
        /// <summary>
        /// 所有条件构建
        /// </summary>
        private void BuildSqlWhere()
        {
            var conditions = BuildConditions();
            foreach (ConditionItem condition in conditions)
            {
                // The table is the text before the first dot, e.g. "SHIPPING_ORDER.WAVE_ID" gives
                // SHIPPING_ORDER; names AddTable does not list are ignored.
                AddTable(condition.Field.Split('.')[0]);
            }
            // The condition list is turned into WHERE text by the framework and appended to the
            // buffer.
            var searchParam = new SearchParameters() { QueryModel = new QueryModel { Items = conditions } };
            AppendWhere(searchParam.GetSqlWhere());
        }
        /// <summary>
        /// 拼接条件(订单、明细、约束、库位等)
        /// </summary>
        /// <returns></returns>
        private List<ConditionItem> BuildConditions()
        {
            #region 构建条件
            // Each builder appends to the one list in turn: order, detail, constraint, then
            // location.
            List<ConditionItem> conditions = new List<ConditionItem>();
            conditions = BuildOrderDataConditions(conditions);
            conditions = BuildDetailDataConditions(conditions);
            conditions = BuildConstraintsConditions(conditions);
            conditions = BuildLocConditions(conditions);
            return conditions;
            #endregion
        }
        private void AddTable(string tableName)
        {
            // Upper-cased so constraint fields written in any case match the cases below.
            tableName = tableName.ToUpper();
            switch (tableName)
            {
                // shipping_udf is keyed by order id, so it joins like the other order tables.
                case "SHIPPING_UDF":
                    tables.OrderTables.Add(typeof(shipping_udf));
                    break;
                // Detail tables are joined by the subclass's IncludeDetail, through its own detail
                // table.
                case "SHIPPING_ORDER_DETAIL":
                    tables.DetailTables.Add(typeof(shipping_order_detail));
                    break;
                case "SHIPPING_DETAIL_LOT":
                    tables.DetailTables.Add(typeof(shipping_detail_lot));
                    break;
                case "SHIPPING_DETAIL_UDF":
                    tables.DetailTables.Add(typeof(shipping_detail_udf));
                    break;
                // SKU tables are joined by the subclass's IncludeSku on owner and SKU id.
                case "SKU":
                    tables.SkuTables.Add(typeof(sku));
                    break;
                case "SKU_RULE":
                    tables.SkuTables.Add(typeof(sku_rule));
                    break;
                // Customer only sets a flag in effect; IncludeCustomer builds its join through the
                // trade partner.
                case "CUSTOMER":
                    tables.CustomerTables.Add(typeof(customer));
                    break;
            }
        }
        /// <summary>
        /// Appends raw text with no separator, so the caller supplies any leading AND or spacing.
        /// </summary>
        public void AppendWhere(string condition)
        {
            sqlCondition.Append(condition);
        }
        /// <summary>
        /// 构建表关系
        /// </summary>
        private void IncludeTable()
        {
            // Comes first because it replaces config; every include below writes into the new one.
            InitConfig();
            IncludeByOrderId();
            IncludeLoc();
            IncludeArea();
            // tables is null only if Init was never called.
            if (tables != null)
            {
                IncludeOrder(tables.OrderTables.ToArray());
                IncludeDetail(tables.DetailTables.ToArray());
                IncludeSku(tables.SkuTables.ToArray());
                // Customer is joined only when some condition names CUSTOMER.
                if (tables.CustomerTables.Count > 0)
                {
                    IncludeCustomer();
                }
            }
        }
        /// <summary>
        /// 订单数据查询
        /// </summary>
        /// <param name="types"></param>
        private void IncludeOrder(params Type[] types)
        {
            // Each table is joined on SHIPPING_ORDER_ID to shipping_order.
            foreach (var type in types)
            {
                IncludeByOrderId(type);
            }
        }

        protected void IncludeByOrderId<T>()
        {
            IncludeByOrderId(typeof(T));
        }
        /// <summary>
        /// 客户数据
        /// </summary>
        private void IncludeCustomer()
        {
            //如果没关联过Trader表，需要先关联
            if (config.TableDefs==null||!config.TableDefs.Any(n=>n.TableName == nameof(shipping_trade_partner)))
            {
                IncludeByOrderId<shipping_trade_partner>();
            }
            // customer.CUSTOMER_ID is matched to the partner's CUSTOMER_ID.
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = nameof(customer),
                Relations = new List<TableRelation>
                {
                    new TableRelation(){Field = "CUSTOMER_ID",RelationTableName =nameof(shipping_trade_partner),RelationField =nameof(shipping_trade_partner.CUSTOMER_ID)}
                }
            });
        }
        /// <summary>
        /// 库位关系
        /// </summary>
        protected virtual void IncludeArea()
        {
            //库区
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = nameof(v_area_detail_distinct),
                Relations = new List<TableRelation>
                {
                    new TableRelation(){Field = "ZONE_ID",RelationTableName = nameof(location),RelationField = nameof(location.ZONE_ID)},
                }
            });
        }
        protected virtual void InitConfig()
        {
            TableDef tableDef = new TableDef
            {
                TableName = nameof(shipping_order),
            };
            // The base select list reads from shipping_trade_partner and shipping_transport, which
            // IncludeByOrderId joins.
            config = new RepositoryConditionConfig
            {
                //主表定义，订单表
                PrimaryTableDef = tableDef,
                SelectFieldRelationTables = new List<FieldRelationTable>() {
                    new FieldRelationTable {Table = nameof(shipping_order),Field =nameof(shipping_order.SHIPPING_ORDER_ID)},
                    new FieldRelationTable {Table = nameof(shipping_order),Field =nameof(shipping_order.ORDER_TYPE_SC)},
                    new FieldRelationTable {Table = nameof(shipping_trade_partner),Field =nameof(shipping_trade_partner.CUSTOMER_ID)},
                    new FieldRelationTable {Table = nameof(shipping_trade_partner),Field =nameof(shipping_trade_partner.CUSTOMER_NAME)},
                    new FieldRelationTable {Table = nameof(shipping_transport),Field = "ROUTE"},
                },
            };
            // The location columns are added first, then the subclass's detail columns.
            InitLocInfoSelectField();
            InitOtherSelectField();

        }

        /// <summary>
        /// These columns need the location and area joins; a subclass that drops those joins must
        /// also empty this method.
        /// </summary>
        protected virtual void InitLocInfoSelectField()
        {
            #region 库位信息
            List<FieldRelationTable> fieldRelationTables = new List<FieldRelationTable>
            {
                new FieldRelationTable {Table = nameof(location), Field = nameof(location.LOC)},
                new FieldRelationTable {Table = nameof(location), Field = nameof(location.LOC_GROUP)},
                new FieldRelationTable {Table = nameof(location), Field = nameof(location.ZONE_ID)},
                new FieldRelationTable {Table = nameof(v_area_detail_distinct), Field = nameof(v_area_detail_distinct.AREA_ID)},
            };
            config.SelectFieldRelationTables.AddRange(fieldRelationTables);
            #endregion

        }
        protected abstract void InitOtherSelectField();

        /// <summary>
        /// 按出库单号关联表
        /// </summary>
        /// <param name="t"></param>
        protected virtual void IncludeByOrderId(Type t)
        {
            //出库单进度表
            string field = null;
            // shipping_process keys its order under ORDER_ID; every other table uses
            // SHIPPING_ORDER_ID.
            if (t == typeof(shipping_process))
            {
                field = nameof(shipping_process.ORDER_ID);
            }
                TableDef tableDef = new TableDef
                {
                    TableName = t.Name,
                    Relations = new List<TableRelation> {
                          new TableRelation {
                              // nameof gives just "SHIPPING_ORDER_ID", which is used as a plain
                              // column name on both sides of the join.
                              Field = field ?? nameof(shipping_order_detail.SHIPPING_ORDER_ID),
                              RelationTableName = config.PrimaryTableDef.TableName,
                              RelationField = nameof(shipping_order_detail.SHIPPING_ORDER_ID)
                          }
                }
                };
            RepositoryConditionUtil.IncludeTable(config, tableDef);
        }
        /// <summary>
        /// 出库单相关
        /// </summary>
        protected virtual void IncludeByOrderId()
        {

            // These three tables back the base select columns, including customer and ROUTE.
            IncludeByOrderId<shipping_process>();
            IncludeByOrderId<shipping_trade_partner>();
            IncludeByOrderId<shipping_transport>();
        }

        /// <summary>
        /// 订单明细查询
        /// </summary>
        /// <param name="types">表</param>
        protected abstract void IncludeDetail(params Type[] types);
        /// <summary>
        /// 库存表关联
        /// </summary>
        /// <param name="types"></param>
        protected abstract void IncludeSku(params Type[] types);
        /// <summary>
        /// 库位关联
        /// </summary>
        protected abstract void IncludeLoc();

        #endregion
    }
    /// <summary>
    /// 波次生成任务仓储工厂
    /// </summary>
    public class WavePickTaskRepositoryFactory
    {
        private readonly IWmsWorkContext unity;

        public WavePickTaskRepositoryFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
        /// <summary>
        /// 创建波次生成任务数据查询仓储对象
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>

        public WavePickTaskRepositoryBase Create(generate_task_rule rule)
        {
            // For example, BILL_TYPE ShippingOrder and EXCUTE_MODE Stockup give
            // ...WavePickTaskRepository.ShippingOrderStockupRepository.
            string typeName = $"{typeof(WavePickTaskRepositoryBase).Namespace}.{rule.BILL_TYPE}{rule.EXCUTE_MODE}Repository";
            // The lookup ignores case and returns null instead of throwing; a name without an
            // assembly is resolved only in the calling assembly and the core library.
            Type t = Type.GetType(typeName, false, true);
            if (t == null) throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"类{typeName}不存在");
            // The class needs a constructor that takes one IWmsWorkContext; as gives null if the
            // type does not derive from the base.
            return Activator.CreateInstance(t, new object[] { unity }) as WavePickTaskRepositoryBase;
        }
    }
}
