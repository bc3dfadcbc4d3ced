/*
 * Wave pick task query for shipping orders, built on WavePickTaskRepositoryBase, which supplies
 * the config setup and order conditions. This class adds shipping_pick_detail as the source of
 * pick rows, joined after the base's own order joins. location, detail and SKU tables are all
 * matched through that pick detail table. Detail rows are limited to status "10" and to rows not
 * yet marked as having a generated task.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository.WavePickTaskRepository
{
    public class ShippingOrderAllocatedRepository : WavePickTaskRepositoryBase
    {

        public ShippingOrderAllocatedRepository(IWmsWorkContext unity) : base(unity)
        {


        }


        /// <summary>
        /// ALLOCATED_QTY becomes PICKED_QTY and REPLENISHMENT_ID becomes REPLENISHMENT_TASK_ID; the
        /// other columns keep their names.
        /// </summary>
        protected override void InitOtherSelectField()
        {
            var tables = new List<FieldRelationTable>() {
                new FieldRelationTable{ Field = "ORDER_LINE_ID", Table= "shipping_pick_detail"},
                new FieldRelationTable{ Field = "OWNER_ID", Table= "shipping_pick_detail"},
                new FieldRelationTable{ Field = "SKU_ID", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "SKU_NAME", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "FCL_LOGO", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "PICK_ID", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "LPN_ID", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "PACK_ID", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "PACK_QTY", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "LOT", Table = "shipping_pick_detail"},
                new FieldRelationTable{ Field = "ALLOCATED_QTY", Table = "shipping_pick_detail",FieldAlias="PICKED_QTY"},
                new FieldRelationTable{ Field = "REPLENISHMENT_ID", Table = "shipping_pick_detail",FieldAlias="REPLENISHMENT_TASK_ID"},
                new FieldRelationTable{ Field = "REPLENISHMENT_STATUS", Table = "shipping_pick_detail",FieldAlias="REPLENISHMENT_STATUS"}

            };
            this.config.SelectFieldRelationTables.AddRange(tables);
        }

        /// <summary>
        /// The base joins run first, then shipping_pick_detail, which IncludeLoc, IncludeDetail and
        /// IncludeSku all relate to.
        /// </summary>
        protected override void IncludeByOrderId()
        {
            base.IncludeByOrderId();
            this.IncludeByOrderId<shipping_pick_detail>();
        }

        /// <summary>
        /// location.LOC is matched to shipping_pick_detail.LOC.
        /// </summary>
        protected override void IncludeLoc()
        {
            RepositoryConditionUtil.IncludeTable(this.config, new TableDef()
            {
                TableName = "location",
                Relations = new List<TableRelation>()
                 {
                     new TableRelation(){Field = "LOC",RelationTableName="shipping_pick_detail",RelationField="LOC"}
                 }
            });
        }

        /// <summary>
        /// Each detail table matches the pick detail on two columns, SHIPPING_ORDER_ID and LINE_ID
        /// = ORDER_LINE_ID. This ties each detail row to its own order line, not just to its order.
        /// </summary>
        protected override void IncludeDetail(params Type[] types)
        {
            foreach (var t in types)
            {
                RepositoryConditionUtil.IncludeTable(this.config, new TableDef
                {
                    TableName = t.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation{Field = "SHIPPING_ORDER_ID", RelationTableName = "shipping_pick_detail", RelationField = "SHIPPING_ORDER_ID"},
                        new TableRelation{Field = "LINE_ID", RelationTableName = "shipping_pick_detail", RelationField = "ORDER_LINE_ID" }
                    }
                });
            }

        }
        /// <summary>
        /// SKU tables match shipping_pick_detail on OWNER_ID = SKU_OWNER_ID and SKU_ID = SKU_ID.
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
                        new TableRelation{Field = "OWNER_ID", RelationTableName = "shipping_pick_detail", RelationField = "SKU_OWNER_ID"},
                        new TableRelation{Field = "SKU_ID", RelationTableName = "shipping_pick_detail", RelationField = "SKU_ID" }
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

            // ORDER_STATUS_SC must equal "10". The two IS_GENERATED_TASK conditions share one
            // OrGroup, so a flag of "N" or null passes and only "Y" is excluded.
            conditions.Add(new ConditionItem { Field = "SHIPPING_PICK_DETAIL.ORDER_STATUS_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = "10" });
            conditions.Add(new ConditionItem { Field = "SHIPPING_PICK_DETAIL.IS_GENERATED_TASK", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual, Value = "Y", OrGroup = "IS_GENERATED_TASK" });
            conditions.Add(new ConditionItem { Field = "SHIPPING_PICK_DETAIL.IS_GENERATED_TASK", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = null, OrGroup = "IS_GENERATED_TASK" });
            return conditions;
        }

    }
}
