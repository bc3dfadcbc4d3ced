/*
 * Builds the query for wave pick tasks over shipping orders whose lines were pre-allocated. The
 * base class calls these overrides while GetSql assembles the SQL. Columns come from
 * shipping_preallocate_detail instead of location rows, and that table is joined to the order by
 * order id. Order-detail and SKU tables named in conditions are joined through it. Rows are
 * limited to lines whose pre-allocation is complete and that have no pick task yet. The location
 * and area joins are turned off.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository.WavePickTaskRepository
{
    /// <summary>
    /// 出库单预配简单拣货查询
    /// </summary>
    public class ShippingOrderPreAllocateRepository : WavePickTaskRepositoryBase
    {
        /// <summary>
        /// Hands the context to the base, which resolves the CRUD repository and the constraint
        /// service from it.
        /// </summary>
        public ShippingOrderPreAllocateRepository(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void InitOtherSelectField()
        {
            #region 订单明细信息
            // PREALLOCATED_QTY is aliased PICKED_QTY so it fills the same WavePickTaskReturn
            // column that the stockup repository fills from STOCKUP_QTY, and SPDL_UDF1 becomes
            // UDF1.
            List<FieldRelationTable> fieldRelationTables = new List<FieldRelationTable>
            {
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.ORDER_LINE_ID)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.OWNER_ID)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.SKU_ID)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.SKU_NAME)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.PREALLOCATE_ID)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.PACK_ID)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.PACK_QTY)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.PREALLOCATED_QTY), FieldAlias = nameof(WavePickTaskReturn.PICKED_QTY)},
                new FieldRelationTable {Table = nameof(shipping_preallocate_detail), Field = nameof(shipping_preallocate_detail.SPDL_UDF1), FieldAlias = nameof(WavePickTaskReturn.UDF1)},
            };
            // InitConfig has already created config with the order, partner and transport columns
            // before calling this, so these detail columns are added after them.
            config.SelectFieldRelationTables.AddRange(fieldRelationTables);
            #endregion
        }
        /// <summary>
        /// With this empty, the base's location and area columns stay out of the select list;
        /// IncludeLoc and IncludeArea below are also empty, so those tables are never joined for
        /// this repository.
        /// </summary>
        protected override void InitLocInfoSelectField()
        {
            //不包含库位信息，库存捡货时明细中带出了拣货的信息
        }
        protected override void IncludeByOrderId()
        {
            // The base first joins shipping_process, shipping_trade_partner and
            // shipping_transport; the pre-allocation detail is then joined to shipping_order by
            // SHIPPING_ORDER_ID.
            base.IncludeByOrderId();
            IncludeByOrderId<shipping_preallocate_detail>();
        }

        /// <summary>
        /// Empty: no location table is joined, since rows come from pre-allocation lines rather
        /// than located stock.
        /// </summary>
        protected override void IncludeLoc()
        {
        }

        /// <summary>
        /// Empty: the area view the base joins onto location is skipped, because location itself is
        /// not joined.
        /// </summary>
        protected override void IncludeArea()
        {
        }

        /// <summary>
        /// Each order-detail table that AddTable collected from condition fields is matched to a
        /// pre-allocation line on two columns: its SHIPPING_ORDER_ID and its LINE_ID equal to the
        /// line's ORDER_LINE_ID; an empty array adds no joins.
        /// </summary>
        protected override void IncludeDetail(params Type[] types)
        {
            foreach (var type in types)
            {
                RepositoryConditionUtil.IncludeTable(config, new TableDef
                {
                    TableName = type.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation(){Field = nameof(shipping_preallocate_detail.SHIPPING_ORDER_ID),RelationTableName = nameof(shipping_preallocate_detail),RelationField =nameof(shipping_preallocate_detail.SHIPPING_ORDER_ID)},
                        new TableRelation(){Field = nameof(shipping_preallocate_detail.LINE_ID),RelationTableName =nameof(shipping_preallocate_detail),RelationField =nameof(shipping_preallocate_detail.ORDER_LINE_ID)}
                    }
                });
            }
        }

        /// <summary>
        /// SKU tables named in conditions are joined on the pre-allocation line's OWNER_ID and
        /// SKU_ID.
        /// </summary>
        protected override void IncludeSku(params Type[] types)
        {
            foreach (var type in types)
            {
                RepositoryConditionUtil.IncludeTable(config, new TableDef
                {
                    TableName = type.Name,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation(){Field = nameof(shipping_preallocate_detail.OWNER_ID),RelationTableName =nameof(shipping_preallocate_detail),RelationField =nameof(shipping_preallocate_detail.OWNER_ID)},
                        new TableRelation(){Field = nameof(shipping_preallocate_detail.SKU_ID),RelationTableName =nameof(shipping_preallocate_detail),RelationField =nameof(shipping_preallocate_detail.SKU_ID)}
                    }
                });
            }
        }

        /// <summary>
        /// Adds to the shared list after the base's wave filter and before the constraint and
        /// location filters.
        /// </summary>
        protected override List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> BuildDetailDataConditions(List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> conditions)
        {
            #region 明细筛选条件
            //状态为预分配完成
            conditions.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "SHIPPING_PREALLOCATE_DETAIL.PREALLOCATED_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = PreallocateStatus.Complete,
            });
            //明细为未生成拣货任务
            conditions.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "SHIPPING_PREALLOCATE_DETAIL.IS_GENERATED_TASK",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual,
                Value = "Y",
                OrGroup = "IS_GENERATED_TASK",
            });
            // In SQL a NULL flag fails the NotEqual 'Y' test, so this null check shares the
            // OrGroup with it; a line then passes when the flag is anything but Y or is not set at
            // all.
            conditions.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "SHIPPING_PREALLOCATE_DETAIL.IS_GENERATED_TASK",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = null,
                OrGroup = "IS_GENERATED_TASK",
            });
            #endregion
            // Returns the same list it was given, now with three more items.
            return conditions;
        }

    }
}
