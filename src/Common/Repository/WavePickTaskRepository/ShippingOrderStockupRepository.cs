/*
 * Builds the query for wave pick tasks over shipping orders whose stock was already picked into
 * stockup lines. Columns, including the picked quantity and lot, come from
 * shipping_stockup_detail. That table is joined to the order by order id, and location is joined
 * on the line's LOC so the base area view and location filters can apply. Order-detail and SKU
 * tables named in conditions are joined through the stockup line. Rows are limited to one stockup
 * status and to lines with no pick task yet.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository.WavePickTaskRepository
{
    /// <summary>
    /// 出库单库存捡货查询
    /// </summary>
    public class ShippingOrderStockupRepository : WavePickTaskRepositoryBase
    {
        /// <summary>
        /// The base resolves the CRUD repository and the constraint service from this context.
        /// </summary>
        public ShippingOrderStockupRepository(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void InitOtherSelectField()
        {
            #region 订单明细信息
            // The stockup line's own LINE_ID is renamed STOCKUP_LINE_ID so it stays apart from
            // ORDER_LINE_ID, and STOCKUP_QTY is returned as PICKED_QTY.
            List<FieldRelationTable> fieldRelationTables = new List<FieldRelationTable>
            {
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field =nameof(shipping_stockup_detail.ORDER_LINE_ID)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field =nameof(shipping_stockup_detail.LINE_ID),FieldAlias= nameof(shipping_lot_detail_copy.STOCKUP_LINE_ID)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.OWNER_ID)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.SKU_ID)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.SKU_NAME)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.LPN_ID)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.PACK_ID)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.PACK_QTY)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.EXTERNAL_LOT)},
                new FieldRelationTable {Table = nameof(shipping_stockup_detail), Field = nameof(shipping_stockup_detail.STOCKUP_QTY), FieldAlias = nameof(shipping_lot_detail_copy.PICKED_QTY)},
            };
            // Runs after the base's InitLocInfoSelectField, so the location columns LOC,
            // LOC_GROUP, ZONE_ID and AREA_ID are already in the list.
            config.SelectFieldRelationTables.AddRange(fieldRelationTables);
            #endregion
        }

        protected override void IncludeByOrderId()
        {
            // Keeps the base joins for process, trade partner and transport, which the base select
            // list reads from.
            base.IncludeByOrderId();
            // The stockup detail is joined to shipping_order on SHIPPING_ORDER_ID.
            IncludeByOrderId<shipping_stockup_detail>();
        }

        /// <summary>
        /// Order-detail tables from the conditions are matched to a stockup line by
        /// SHIPPING_ORDER_ID and by their LINE_ID equal to the stockup ORDER_LINE_ID.
        /// </summary>
        protected override void IncludeDetail(params System.Type[] types)
        {
            foreach (var type in types)
            {
                RepositoryConditionUtil.IncludeTable(config, new TableDef
                {
                    TableName = type.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation(){Field = nameof(shipping_stockup_detail.SHIPPING_ORDER_ID),RelationTableName = nameof(shipping_stockup_detail),RelationField =nameof(shipping_stockup_detail.SHIPPING_ORDER_ID)},
                        new TableRelation(){Field = nameof(shipping_stockup_detail.LINE_ID),RelationTableName =nameof(shipping_stockup_detail),RelationField =nameof(shipping_stockup_detail.ORDER_LINE_ID)}
                    }
                });
            }
        }

        /// <summary>
        /// IncludeTable calls this just before IncludeArea; the base area join hangs off
        /// location.ZONE_ID, and the LOCATION.* filters from BuildLocConditions need this table in
        /// the query.
        /// </summary>
        protected override void IncludeLoc()
        {
            RepositoryConditionUtil.IncludeTable(config, new TableDef
            {
                TableName = nameof(location),
                Relations = new List<TableRelation>
                {
                    new TableRelation(){Field = nameof(location.LOC),RelationTableName =nameof(shipping_stockup_detail),RelationField =nameof(shipping_stockup_detail.LOC)}
                }
            });
        }

        /// <summary>
        /// The SKU table's OWNER_ID is matched to the stockup line's SKU_OWNER_ID rather than to
        /// its OWNER_ID, unlike the pre-allocation repository.
        /// </summary>
        protected override void IncludeSku(params System.Type[] types)
        {
            foreach (var type in types)
            {
                RepositoryConditionUtil.IncludeTable(config, new TableDef
                {
                    TableName = type.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation(){Field = nameof(shipping_stockup_detail.OWNER_ID),RelationTableName =nameof(shipping_stockup_detail),RelationField =nameof(shipping_stockup_detail.SKU_OWNER_ID)},
                        new TableRelation(){Field = nameof(shipping_stockup_detail.SKU_ID),RelationTableName =nameof(shipping_stockup_detail),RelationField =nameof(shipping_stockup_detail.SKU_ID)}
                    }
                });
            }
        }

        /// <summary>
        /// Detail filters, appended after the wave filter set by the base.
        /// </summary>
        protected override List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> BuildDetailDataConditions(List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> conditions)
        {
            #region 明细筛选条件
            //状态为确认库存
            conditions.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "SHIPPING_STOCKUP_DETAIL.STOCKUP_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "10",
            });
            //明细为未生成拣货任务
            conditions.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "SHIPPING_STOCKUP_DETAIL.IS_GENERATED_TASK",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual,
                Value = "Y",
                OrGroup = "IS_GENERATED_TASK",
            });
            // Value is left unset here, so it keeps its default of null; together with the
            // NotEqual item in the same OrGroup, lines whose flag is NULL are kept as well.
            conditions.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "SHIPPING_STOCKUP_DETAIL.IS_GENERATED_TASK",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                OrGroup = "IS_GENERATED_TASK",
            });
            #endregion

            // The caller goes on to append constraint and location items to this same list.
            return conditions;
        }
    }
}
