/*
 * Adapts the wave pick task query to assembly orders. assembly_order is the primary table and
 * assembly_pick_detail supplies the pick rows, joined by ASSEMBLY_ID. location and SKU tables are
 * joined through the pick detail, while requested detail tables are ignored. Column aliases map
 * assembly fields onto SHIPPING_ORDER_ID, ORDER_LINE_ID, PICK_ID and PICKED_QTY, so rows come out
 * with the same names that ShippingOrderAllocatedRepository selects.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository.WavePickTaskRepository
{
    public class AssemblyOrderAllocatedRepository : WavePickTaskRepositoryBase
    {
        public AssemblyOrderAllocatedRepository(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override List<ConditionItem> BuildOrderDataConditions(List<ConditionItem> conditions)
        {

            // orderIds is inherited state; an ASSEMBLY_ID must appear in it for the order to be
            // returned.
            conditions.Add(new ConditionItem { Field = "ASSEMBLY_ORDER.ASSEMBLY_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn, Value = orderIds });

            return conditions;
        }

        protected override void InitConfig()
        {
            var defaultTableDef = new TableDef
            {
                TableName = "assembly_order"
            };

            // Replaces the inherited config; ASSEMBLY_ID is selected under the alias
            // SHIPPING_ORDER_ID.
            config = new RepositoryConditionConfig()
            {
                PrimaryTableDef = defaultTableDef, //业务数据表
                SelectFieldRelationTables = new List<FieldRelationTable>
                {
                    new FieldRelationTable{Table = "assembly_order",Field="ASSEMBLY_ID",FieldAlias="SHIPPING_ORDER_ID"},
                    new FieldRelationTable{Table = "location",Field="LOC"},
                    new FieldRelationTable{Table = "location",Field="LOC_GROUP"},
                    new FieldRelationTable{Table = "location",Field="ZONE_ID"},
                    new FieldRelationTable{Table = "v_area_detail_distinct",Field="AREA_ID"}

                }
            };
            // Must run after config is assigned, because it appends to the
            // SelectFieldRelationTables list created just above.
            InitOtherSelectField();
        }

        /// <summary>
        /// Every included table joins on ASSEMBLY_ID with no special case. For example,
        /// assembly_pick_detail gives assembly_pick_detail.ASSEMBLY_ID =
        /// assembly_order.ASSEMBLY_ID.
        /// </summary>
        protected override void IncludeByOrderId(Type t)
        {
            TableDef tableDef = new TableDef
            {
                TableName = t.Name,
                Relations = new List<TableRelation>()
                 {
                     new TableRelation(){Field = $"ASSEMBLY_ID",RelationTableName=config.PrimaryTableDef.TableName,RelationField="ASSEMBLY_ID"},
                 }
            };
            RepositoryConditionUtil.IncludeTable(this.config, tableDef);
        }

        /// <summary>
        /// LINE_ID, ASSEMBLY_PICK_ID and ALLOCATED_QTY are renamed to ORDER_LINE_ID, PICK_ID and
        /// PICKED_QTY; the other columns keep their names.
        /// </summary>
        protected override void InitOtherSelectField()
        {
            var tables = new List<FieldRelationTable>() {
                new FieldRelationTable{ Field = "LINE_ID", Table= "assembly_pick_detail",FieldAlias="ORDER_LINE_ID"},
                new FieldRelationTable{ Field = "OWNER_ID", Table= "assembly_pick_detail"},
                new FieldRelationTable{ Field = "SKU_ID", Table = "assembly_pick_detail"},
                new FieldRelationTable{ Field = "SKU_NAME", Table = "assembly_pick_detail"},
                new FieldRelationTable{ Field = "ASSEMBLY_PICK_ID", Table = "assembly_pick_detail",FieldAlias="PICK_ID"},
                new FieldRelationTable{ Field = "LPN_ID", Table = "assembly_pick_detail"},
                new FieldRelationTable{ Field = "LOT", Table = "assembly_pick_detail"},
                new FieldRelationTable{ Field = "ALLOCATED_QTY", Table = "assembly_pick_detail",FieldAlias="PICKED_QTY"},
            };
            this.config.SelectFieldRelationTables.AddRange(tables);
        }

        /// <summary>
        /// Does not call the base version, so assembly_pick_detail is the only table this step
        /// joins.
        /// </summary>
        protected override void IncludeByOrderId()
        {
            IncludeByOrderId<assembly_pick_detail>();
        }

        /// <summary>
        /// Relies on assembly_pick_detail being joined, since location.LOC is matched to
        /// assembly_pick_detail.LOC.
        /// </summary>
        protected override void IncludeLoc()
        {
            RepositoryConditionUtil.IncludeTable(this.config, new TableDef()
            {
                TableName = "location",
                Relations = new List<TableRelation>()
                 {
                     new TableRelation(){Field = "LOC",RelationTableName="assembly_pick_detail",RelationField="LOC"}
                 }
            });
        }

        /// <summary>
        /// Left empty, so any detail tables passed in are not joined for assembly orders.
        /// </summary>
        protected override void IncludeDetail(params Type[] types)
        {

        }
        /// <summary>
        /// Each SKU table matches the pick detail on two columns: its OWNER_ID to SKU_OWNER_ID and
        /// its SKU_ID to SKU_ID.
        /// </summary>
        protected override void IncludeSku(params Type[] types)
        {
            foreach (var t in types)
            {
                RepositoryConditionUtil.IncludeTable(this.config, new TableDef
                {
                    TableName = t.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation{Field = "OWNER_ID", RelationTableName = "assembly_pick_detail", RelationField = "SKU_OWNER_ID"},
                        new TableRelation{Field = "SKU_ID", RelationTableName = "assembly_pick_detail", RelationField = "SKU_ID" }
                    }
                });
            }
        }

        /// <summary>
        /// 生成明细表的查询条件(补充指定的必须查询的条件)
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        protected override List<ConditionItem> BuildDetailDataConditions(List<ConditionItem> conditions)
        {

            // Requires ASSEMBLY_STATUS "10". The two IS_GENERATED_TASK conditions share the
            // OrGroup key IS_GENERATED_TASK, so a row passes when the flag is "N" or null and
            // fails only when it is "Y".
            conditions.Add(new ConditionItem { Field = "ASSEMBLY_PICK_DETAIL.ASSEMBLY_STATUS", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = "10" });
            conditions.Add(new ConditionItem { Field = "ASSEMBLY_PICK_DETAIL.IS_GENERATED_TASK", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual, Value = "Y", OrGroup = "IS_GENERATED_TASK" });
            conditions.Add(new ConditionItem { Field = "ASSEMBLY_PICK_DETAIL.IS_GENERATED_TASK", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = null, OrGroup = "IS_GENERATED_TASK" });
            return conditions;
        }

    }
}
