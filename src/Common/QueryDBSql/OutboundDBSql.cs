/*
 * Holds SQL text for reading outbound order lines. out_OrderDetailSql selects one row per shipping
 * order detail line, adding its lot attributes, user-defined fields, SKU colour, spec and size,
 * trade partner, order header, header fields, transport and unit name. out_OrderDetailCountSql
 * counts rows over the same joins. Both are composite format strings. {0} takes condition text
 * placed after "where 1=1", so it must be empty or begin with AND. {1} and {2} mark where the
 * ordering and limit text go. If the joins of the two queries drift apart, the count no longer
 * matches the rows the list query returns.
 */
namespace SCM.WMS7.Service.Common.QueryDBSql
{
    /// <summary>
    /// Only static string fields carry data, and the constructor does nothing, so an instance holds
    /// no state.
    /// </summary>
    public class OutboundDBSql
    {
        public OutboundDBSql()
        {
        }
        /// <summary>
        /// Every join except uom is an inner join. A detail line appears only when matching rows
        /// exist in shipping_detail_lot and shipping_detail_udf for its order and line, in sku, and
        /// in shipping_trade_partner, shipping_udf, shipping_order and shipping_transport for its
        /// order. A line missing any of these is dropped. SKU is matched on SKU_OWNER_ID, not
        /// OWNER_ID. Because uom is a left join, UOM_NAME is null when no unit matches. A per-order
        /// table with several rows for one order repeats each detail line once per row.
        /// </summary>
        public static string out_OrderDetailSql = @"SELECT
                                                      shipping_order_detail.WH_ID                   AS WH_ID,
                                                      shipping_order_detail.SHIPPING_ORDER_ID       AS SHIPPING_ORDER_ID,
                                                      shipping_order_detail.LINE_ID                 AS LINE_ID,
                                                      shipping_order_detail.OWNER_ID                AS OWNER_ID,
                                                      shipping_order_detail.SKU_ID                  AS SKU_ID,
                                                      shipping_order_detail.SKU_NAME                AS SKU_NAME,
                                                      shipping_order_detail.ALT_SKU_ID              AS ALT_SKU_ID,
                                                      sku.SKU_COLOR                 AS SKU_COLOR,
                                                      sku.SKU_SPEC                  AS SKU_SPEC,
                                                      sku.SKU_SIZE                  AS SKU_SIZE,
                                                      shipping_order_detail.PACK_ID                 AS PACK_ID,
                                                      shipping_order_detail.UOM_ID                  AS UOM_ID,
                                                      shipping_order_detail.EA_UOM_ID               AS EA_UOM_ID,
                                                      shipping_order_detail.ORDER_STATUS_SC         AS ORDER_STATUS_SC,
                                                      shipping_order_detail.ORIGINAL_QTY            AS ORIGINAL_QTY,
                                                      shipping_order_detail.ORDER_QTY               AS ORDER_QTY,
                                                      shipping_order_detail.PACK_QTY                AS PACK_QTY,
                                                      shipping_order_detail.PREALLOCATED_QTY        AS PREALLOCATED_QTY,
                                                      shipping_order_detail.STOCKUP_QTY             AS STOCKUP_QTY,
                                                      shipping_order_detail.ALLOCATED_QTY           AS ALLOCATED_QTY,
                                                      shipping_order_detail.PICKED_QTY              AS PICKED_QTY,
                                                      shipping_order_detail.FB_QTY                  AS FB_QTY,
                                                      shipping_order_detail.REVIEWED_QTY            AS REVIEWED_QTY,
                                                      shipping_order_detail.SHIPPED_QTY             AS SHIPPED_QTY,
                                                      shipping_order_detail.REP_QTY                 AS REP_QTY,
                                                      shipping_order_detail.REP_CONFIRM_QTY         AS REP_CONFIRM_QTY,
                                                      shipping_order_detail.LPN_ID                  AS LPN_ID,
                                                      shipping_order_detail.CASE_ID                 AS CASE_ID,
                                                      shipping_order_detail.LOC                     AS LOC,
                                                      shipping_order_detail.LOT                     AS LOT,
                                                      shipping_order_detail.EXTERNAL_ORDER_ID       AS EXTERNAL_ORDER_ID,
                                                      shipping_order.EXTERNAL_ORDER_ID2       AS EXTERNAL_ORDER_ID2,
                                                      shipping_order_detail.EXTERNAL_LINE_ID        AS EXTERNAL_LINE_ID,
                                                      shipping_order_detail.VENDOR_ID               AS VENDOR_ID,
                                                      shipping_order_detail.VENDOR_NAME             AS VENDOR_NAME,
                                                      shipping_order_detail.RECEIPT_ID              AS RECEIPT_ID,
                                                      shipping_order_detail.RECEIPT_LINE_ID         AS RECEIPT_LINE_ID,
                                                      shipping_order_detail.RECEIPT_DATE            AS RECEIPT_DATE,
                                                      shipping_order_detail.TRANSACTION_ID          AS TRANSACTION_ID,
                                                      shipping_detail_lot.SKU_PROPERTY            AS SKU_PROPERTY,
                                                      shipping_detail_lot.EXTERNAL_LOT            AS EXTERNAL_LOT,
                                                      shipping_detail_lot.PRODUCE_DATE            AS PRODUCE_DATE,
                                                      shipping_detail_lot.EXPIRE_DATE             AS EXPIRE_DATE,
                                                      shipping_detail_lot.LOT_ATTR01              AS LOT_ATTR01,
                                                      shipping_detail_lot.LOT_ATTR02              AS LOT_ATTR02,
                                                      shipping_detail_lot.LOT_ATTR03              AS LOT_ATTR03,
                                                      shipping_detail_lot.LOT_ATTR04              AS LOT_ATTR04,
                                                      shipping_detail_lot.LOT_ATTR05              AS LOT_ATTR05,
                                                      shipping_detail_lot.LOT_ATTR06              AS LOT_ATTR06,
                                                      shipping_detail_lot.LOT_ATTR07              AS LOT_ATTR07,
                                                      shipping_detail_lot.LOT_ATTR08              AS LOT_ATTR08,
                                                      shipping_detail_lot.LOT_ATTR09              AS LOT_ATTR09,
                                                      shipping_detail_lot.LOT_ATTR10              AS LOT_ATTR10,
                                                      shipping_detail_lot.LOT_ATTR11              AS LOT_ATTR11,
                                                      shipping_detail_lot.LOT_ATTR12              AS LOT_ATTR12,
                                                      shipping_detail_lot.LOT_ATTR13              AS LOT_ATTR13,
                                                      shipping_detail_lot.LOT_ATTR14              AS LOT_ATTR14,
                                                      shipping_detail_lot.LOT_ATTR15              AS LOT_ATTR15,
                                                      shipping_detail_lot.LOT_ATTR16              AS LOT_ATTR16,
                                                      shipping_detail_lot.LOT_ATTR17              AS LOT_ATTR17,
                                                      shipping_detail_lot.LOT_ATTR18              AS LOT_ATTR18,
                                                      shipping_detail_lot.LOT_ATTR19              AS LOT_ATTR19,
                                                      shipping_detail_lot.LOT_ATTR20              AS LOT_ATTR20,
                                                      shipping_detail_lot.LOT_ATTR21              AS LOT_ATTR21,
                                                      shipping_detail_lot.LOT_ATTR22              AS LOT_ATTR22,
                                                      shipping_detail_lot.LOT_ATTR23              AS LOT_ATTR23,
                                                      shipping_detail_lot.LOT_ATTR24              AS LOT_ATTR24,
                                                      shipping_detail_lot.LOT_ATTR25              AS LOT_ATTR25,
                                                      shipping_detail_lot.LOT_ATTR26              AS LOT_ATTR26,
                                                      shipping_detail_lot.LOT_ATTR27              AS LOT_ATTR27,
                                                      shipping_detail_lot.LOT_ATTR28              AS LOT_ATTR28,
                                                      shipping_detail_lot.LOT_ATTR29              AS LOT_ATTR29,
                                                      shipping_detail_lot.LOT_ATTR30              AS LOT_ATTR30,
                                                      shipping_detail_lot.FACTORY_CODE            AS FACTORY_CODE,
                                                      shipping_detail_lot.STORAGE_LOCATION        AS STORAGE_LOCATION,
                                                      shipping_detail_udf.SOD_UDF1                AS SOD_UDF1,
                                                      shipping_detail_udf.SOD_UDF2                AS SOD_UDF2,
                                                      shipping_detail_udf.SOD_UDF3                AS SOD_UDF3,
                                                      shipping_detail_udf.SOD_UDF4                AS SOD_UDF4,
                                                      shipping_detail_udf.SOD_UDF5                AS SOD_UDF5,
                                                      shipping_detail_udf.SOD_UDF6                AS SOD_UDF6,
                                                      shipping_detail_udf.SOD_UDF7                AS SOD_UDF7,
                                                      shipping_detail_udf.SOD_UDF8                AS SOD_UDF8,
                                                      shipping_detail_udf.SOD_UDF9                AS SOD_UDF9,
                                                      shipping_detail_udf.SOD_UDF10               AS SOD_UDF10,
                                                      shipping_detail_udf.SOD_UDF11               AS SOD_UDF11,
                                                      shipping_detail_udf.SOD_UDF12               AS SOD_UDF12,
                                                      shipping_detail_udf.SOD_UDF13               AS SOD_UDF13,
                                                      shipping_detail_udf.SOD_UDF14               AS SOD_UDF14,
                                                      shipping_detail_udf.SOD_UDF15               AS SOD_UDF15,
                                                      shipping_detail_udf.SOD_UDF16               AS SOD_UDF16,
                                                      shipping_detail_udf.SOD_UDF17               AS SOD_UDF17,
                                                      shipping_detail_udf.SOD_UDF18               AS SOD_UDF18,
                                                      shipping_detail_udf.SOD_UDF19               AS SOD_UDF19,
                                                      shipping_detail_udf.SOD_UDF20               AS SOD_UDF20,
                                                      shipping_detail_udf.SOD_REMARK              AS SOD_REMARK,
                                                      shipping_order_detail.IS_EDI_SYNC_FLG         AS IS_EDI_SYNC_FLG,
                                                      shipping_trade_partner.CUSTOMER_ID         AS CUSTOMER_ID,
                                                      shipping_trade_partner.CUSTOMER_NAME       AS CUSTOMER_NAME,
                                                      shipping_order_detail.BUYER_PO                AS BUYER_PO,
                                                      shipping_order_detail.PALLET_NO               AS PALLET_NO,
                                                      shipping_order_detail.WARNING_STATUS          AS WARNING_STATUS,
                                                      shipping_order_detail.SKU_OWNER_ID            AS SKU_OWNER_ID,
                                                      shipping_order_detail.ALLOCATE_RULE_ID        AS ALLOCATE_RULE_ID,
                                                      shipping_order_detail.GROSS_WGT               AS GROSS_WGT,
                                                      shipping_order_detail.NET_WGT                 AS NET_WGT,
                                                      shipping_order_detail.VOLUME                  AS VOLUME,
                                                      shipping_order.REQUEST_SHIP_DATE        AS REQUEST_SHIP_DATE,
                                                      shipping_order.REQUEST_ARRIVAL_DATE     AS REQUEST_ARRIVAL_DATE,
                                                      shipping_order.ORDER_DATE               AS ORDER_DATE,
                                                      shipping_order.ORDER_TYPE_SC            AS ORDER_TYPE_SC,
                                                      shipping_order.WAVE_ID                  AS WAVE_ID,
                                                      shipping_order.IS_WAVE                  AS IS_WAVE,
                                                      shipping_order.EXPENSE_CHARGE_DATE      AS EXPENSE_CHARGE_DATE,
                                                      shipping_udf.SO_REMARK                AS SO_REMARK,
                                                      shipping_order_detail.IS_MANUAL_STOCKUP       AS IS_MANUAL_STOCKUP,
                                                      shipping_order_detail.CREATED_DATE            AS CREATED_DATE,
                                                      shipping_order_detail.UNIT_PRICE              AS UNIT_PRICE,
                                                      shipping_order_detail.SO_ID                   AS SO_ID,
                                                      shipping_order_detail.SO_LINE_ID              AS SO_LINE_ID,
                                                      shipping_order_detail.STOCKUP_STATUS_SC       AS STOCKUP_STATUS_SC,
                                                      shipping_detail_udf.SOD_UDF21               AS SOD_UDF21,
                                                      shipping_detail_udf.SOD_UDF22               AS SOD_UDF22,
                                                      shipping_detail_udf.SOD_UDF23               AS SOD_UDF23,
                                                      shipping_detail_udf.SOD_UDF24               AS SOD_UDF24,
                                                      shipping_detail_udf.SOD_UDF25               AS SOD_UDF25,
                                                      shipping_detail_udf.SOD_UDF26               AS SOD_UDF26,
                                                      shipping_detail_udf.SOD_UDF27               AS SOD_UDF27,
                                                      shipping_detail_udf.SOD_UDF28               AS SOD_UDF28,
                                                      shipping_detail_udf.SOD_UDF29               AS SOD_UDF29,
                                                      shipping_detail_udf.SOD_UDF30               AS SOD_UDF30,
                                                      shipping_order.WAYBILL_NO               AS WAYBILL_NO,
                                                      shipping_transport.TRAILER_NUMBER           AS TRAILER_NUMBER,
                                                      shipping_udf.SO_UDF1                  AS SO_UDF1,
                                                      shipping_udf.SO_UDF2                  AS SO_UDF2,
                                                      shipping_udf.SO_UDF3                  AS SO_UDF3,
                                                      shipping_udf.SO_UDF4                  AS SO_UDF4,
                                                      shipping_udf.SO_UDF5                  AS SO_UDF5,
                                                      shipping_udf.SO_UDF6                  AS SO_UDF6,
                                                      shipping_udf.SO_UDF7                  AS SO_UDF7,
                                                      shipping_udf.SO_UDF8                  AS SO_UDF8,
                                                      shipping_udf.SO_UDF9                  AS SO_UDF9,
                                                      shipping_udf.SO_UDF10                 AS SO_UDF10,
                                                      shipping_udf.SO_UDF11                 AS SO_UDF11,
                                                      shipping_udf.SO_UDF12                 AS SO_UDF12,
                                                      shipping_udf.SO_UDF13                 AS SO_UDF13,
                                                      shipping_udf.SO_UDF14                 AS SO_UDF14,
                                                      shipping_udf.SO_UDF15                 AS SO_UDF15,
                                                      shipping_udf.SO_UDF16                 AS SO_UDF16,
                                                      shipping_udf.SO_UDF17                 AS SO_UDF17,
                                                      shipping_udf.SO_UDF18                 AS SO_UDF18,
                                                      shipping_udf.SO_UDF19                 AS SO_UDF19,
                                                      shipping_udf.SO_UDF20                 AS SO_UDF20,
                                                      shipping_udf.SO_UDF21                 AS SO_UDF21,
                                                      shipping_udf.SO_UDF22                 AS SO_UDF22,
                                                      shipping_udf.SO_UDF23                 AS SO_UDF23,
                                                      shipping_udf.SO_UDF24                 AS SO_UDF24,
                                                      shipping_udf.SO_UDF25                 AS SO_UDF25,
                                                      shipping_udf.SO_UDF26                 AS SO_UDF26,
                                                      shipping_udf.SO_UDF27                 AS SO_UDF27,
                                                      shipping_udf.SO_UDF28                 AS SO_UDF28,
                                                      shipping_udf.SO_UDF29                 AS SO_UDF29,
                                                      shipping_udf.SO_UDF30                 AS SO_UDF30,
                                                      shipping_udf.SO_UDF31                 AS SO_UDF31,
                                                      shipping_udf.SO_UDF32                 AS SO_UDF32,
                                                      shipping_udf.SO_UDF33                 AS SO_UDF33,
                                                      shipping_udf.SO_UDF34                 AS SO_UDF34,
                                                      shipping_udf.SO_UDF35                 AS SO_UDF35,
                                                      shipping_trade_partner.CARRIER_NAME        AS CARRIER_NAME,
                                                      shipping_trade_partner.CARRIER_ID          AS CARRIER_ID,
                                                      shipping_transport.TRANSPORT_MODE_ID        AS TRANSPORT_MODE_ID,
                                                      shipping_order.CLOSED_DATE              AS CLOSED_DATE,
                                                      shipping_order_detail.OUTBOUND_ID             AS OUTBOUND_ID,
                                                      shipping_order_detail.OUTBOUND_LINE_ID        AS OUTBOUND_LINE_ID,
                                                      shipping_trade_partner.CUSTOMER_ADDRESS    AS CUSTOMER_ADDRESS,
                                                      shipping_order.SHIPPING_ORDER_SOURCE_SC AS SHIPPING_ORDER_SOURCE_SC,
                                                      shipping_order.ACTUAL_SHIP_DATE         AS ACTUAL_SHIP_DATE,
                                                      uom.UOM_NAME                AS UOM_NAME,
                                                      shipping_order_detail.TOTAL_GROSS_WGT             AS TOTAL_GROSS_WGT,
                                                      shipping_order_detail.TOTAL_NET_WGT             AS TOTAL_NET_WGT,
                                                      shipping_order_detail.TOTAL_VOLUME             AS TOTAL_VOLUME
                                                    FROM shipping_order_detail 
                                                              JOIN shipping_detail_lot 
                                                                ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_detail_lot.SHIPPING_ORDER_ID
                                                                     AND shipping_order_detail.LINE_ID = shipping_detail_lot.LINE_ID
                                                             JOIN shipping_detail_udf 
                                                               ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_detail_udf.SHIPPING_ORDER_ID
                                                                    AND shipping_order_detail.LINE_ID = shipping_detail_udf.LINE_ID
                                                            JOIN sku 
                                                              ON shipping_order_detail.SKU_OWNER_ID = sku.OWNER_ID AND shipping_order_detail.SKU_ID = sku.SKU_ID
                                                           JOIN shipping_trade_partner 
                                                             ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_trade_partner.SHIPPING_ORDER_ID
                                                          JOIN shipping_udf 
                                                            ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_udf.SHIPPING_ORDER_ID
                                                         LEFT JOIN uom
                                                           ON uom.UOM_ID = shipping_order_detail.UOM_ID
                                                        JOIN shipping_order 
                                                          ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_order.SHIPPING_ORDER_ID
                                                       JOIN shipping_transport 
                                                         ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_transport.SHIPPING_ORDER_ID
                                                    where 1=1 {0} -- where
                                                    {1} -- orderby
                                                    {2} -- limit
                                                     ";
        /// <summary>
        /// Uses the same joins as out_OrderDetailSql, including inner joins that drop detail lines
        /// missing any related row and the left join to uom. With the same {0} text, its count
        /// equals the number of rows the list query returns before any limit in {2} is applied. It
        /// has only the {0} placeholder, so ordering and limit text do not belong here. COUNT(0)
        /// counts every joined row, so duplicates from a per-order table with several rows are
        /// counted too. Text placed in {0} must follow "where 1=1", so it must be empty or begin
        /// with AND.
        /// </summary>
        public static string out_OrderDetailCountSql = @"SELECT COUNT(0) FROM shipping_order_detail 
                                                              JOIN shipping_detail_lot 
                                                                ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_detail_lot.SHIPPING_ORDER_ID
                                                                     AND shipping_order_detail.LINE_ID = shipping_detail_lot.LINE_ID
                                                             JOIN shipping_detail_udf 
                                                               ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_detail_udf.SHIPPING_ORDER_ID
                                                                    AND shipping_order_detail.LINE_ID = shipping_detail_udf.LINE_ID
                                                            JOIN sku 
                                                              ON shipping_order_detail.SKU_OWNER_ID = sku.OWNER_ID AND shipping_order_detail.SKU_ID = sku.SKU_ID
                                                           JOIN shipping_trade_partner 
                                                             ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_trade_partner.SHIPPING_ORDER_ID
                                                          JOIN shipping_udf 
                                                            ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_udf.SHIPPING_ORDER_ID
                                                         LEFT JOIN uom
                                                           ON uom.UOM_ID = shipping_order_detail.UOM_ID
                                                        JOIN shipping_order 
                                                          ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_order.SHIPPING_ORDER_ID
                                                       JOIN shipping_transport 
                                                         ON shipping_order_detail.SHIPPING_ORDER_ID = shipping_transport.SHIPPING_ORDER_ID where 1=1 {0} ";
    }
}
