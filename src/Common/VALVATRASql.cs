/*
 * Holds MySQL query text (backtick quoting, IFNULL, LIMIT offset,count) as public static strings
 * that can be reassigned at run time. The queries have two kinds of slot. Some use {0}-style slots
 * for string.Format: the packing list takes an extra condition, an ORDER BY expression, an offset
 * and a row count. The empty-location query takes a passage upper bound and a row count. The two
 * inspection queries instead carry #WHERE#, #HAVING# and #LIMIT# tokens, which must be replaced
 * with text or with an empty string before the query can run.
 */
namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// The packing list keeps an order if any group of one pick line with one container status has
    /// that status below 30, or has picked more than its containers hold: picked 10 against 6 in
    /// containers qualifies. Available stock is INV minus allocated, picked, putaway, takeup and
    /// hold: 100−20−10−0−0−5 gives 65, and only rows above 0 count. The SKU list goes inside IN
    /// ('{0}'), so several SKUs must be joined with "','". A location with no inventory rows sums
    /// to NULL, and it still counts as empty through the IS NULL test.
    /// </summary>
    public class VALVATRASql
    {
        /// <summary>
        /// 装车计划出货(修正：满足每波次完全拣货或拣货量大于容器量)
        /// </summary>
        public static string VALVATRA_SHIPPING_PACKING_LIST = @"SELECT * FROM V_SHIPPING_LIST WHERE SHIPPING_ORDER_ID IN (
            SELECT SHIPPING_ORDER_ID FROM (
            SELECT A.SHIPPING_ORDER_ID,A.PICKED_QTY,SUM(IFNULL(B.SCONTAINER_QTY,0)) AS SCONTAINER_QTY,C.`STATUS` FROM SHIPPING_PICK_DETAIL AS A LEFT JOIN SHIPPING_CONTAINER_DETAIL AS B ON A.PICK_ID = B.PICK_ID
            LEFT JOIN SHIPPING_CONTAINER AS C ON B.SHIPPING_CONTAINER_ID = C.SHIPPING_CONTAINER_ID 
            WHERE  A.`ORDER_STATUS_SC` IN (25,30,55)
            GROUP BY A.SHIPPING_ORDER_ID,A.PICK_ID,A.PICKED_QTY,C.`STATUS`) AS A WHERE (A.STATUS < 30 OR A.PICKED_QTY > A.SCONTAINER_QTY)
            ) {0} ORDER BY {1} LIMIT {2},{3}";



        /// <summary>
        /// 据获出库待备货的订单
        /// </summary>
        public static string GetWaitOrdersSql =
            @"SELECT  shipping_order.SHIPPING_ORDER_ID AS Orderid,
shipping_udf.SO_UDF11 AS udf11,
shipping_order.ORDER_TYPE_SC  AS OrderType,
shipping_order.STOCKUP_STATUS_SC AS OrderStatus,
shipping_order_detail.SKU_ID AS SkuId,
shipping_order_detail.ORDER_QTY AS OrderQTY,
shipping_order_detail.STOCKUP_QTY AS StockupQTY
 FROM shipping_order AS shipping_order
JOIN  `shipping_order_detail` AS shipping_order_detail
ON shipping_order.SHIPPING_ORDER_ID=shipping_order_detail.SHIPPING_ORDER_ID 
JOIN  `shipping_udf` AS shipping_udf 
ON shipping_order.SHIPPING_ORDER_ID=shipping_udf.SHIPPING_ORDER_ID 
WHERE  shipping_order.STOCKUP_STATUS_SC = 10";


        /// <summary>
        /// 获取备货完成的订单
        /// </summary>
        public static string WaitstockedCompleteSql = @"SELECT distinct shipping_stockup_detail.SHIPPING_ORDER_ID AS OrderID,
            shipping_stockup_detail.SKU_ID AS SkuId,
            shipping_stockup_detail.STOCKUP_QTY AS StockupQty,
            shipping_stockup_detail.PICKED_QTY AS PickedQty ,
            shipping_stockup_detail.STOCKUP_QTY-shipping_stockup_detail.PICKED_QTY AS NotStockupQty,
            location.ZONE_ID AS ZoneId
             FROM 
            `shipping_stockup_detail` AS shipping_stockup_detail 
            INNER JOIN shipping_order AS shipping_order
            ON shipping_order.SHIPPING_ORDER_ID=shipping_stockup_detail.SHIPPING_ORDER_ID
            INNER JOIN `location` AS location 
            ON shipping_stockup_detail.LOC=location.LOC
            INNER JOIN `zone` AS zone
            ON location.ZONE_ID=zone.ZONE_ID
            WHERE shipping_order.STOCKUP_STATUS_SC=30 AND shipping_stockup_detail.STOCKUP_STATUS_SC IN (10,20)";




        /// <summary>
        /// 获取已备货订单和承运商/客户数据
        /// </summary>
        public static string GetShippingOrderAndTradePartnerSql = @"
SELECT DISTINCT shipping_order.*,
shipping_trade_partner.CUSTOMER_ID ,
shipping_trade_partner.CUSTOMER_NAME ,
shipping_trade_partner.CUSTOMER_ADDRESS ,
shipping_trade_partner.CUSTOMER_COUNTY ,
shipping_trade_partner.CUSTOMER_CITY,
shipping_trade_partner.CUSTOMER_STATE ,
shipping_trade_partner.CUSTOMER_ZIP ,
shipping_trade_partner.CUSTOMER_COUNTRY ,
shipping_trade_partner.CUSTOMER_CONTACT,
shipping_trade_partner.CUSTOMER_FAX,
shipping_trade_partner.CUSTOMER_PHONE ,
shipping_trade_partner.CUSTOMER_EMAIL ,
shipping_trade_partner.CUSTOMER_REF,
shipping_trade_partner.CARRIER_ID,
shipping_trade_partner.CARRIER_NAME ,
shipping_trade_partner.CARRIER_ADDRESS, 
shipping_trade_partner.CARRIER_COUNTY ,
shipping_trade_partner.CARRIER_CITY ,
shipping_trade_partner.CARRIER_STATE ,
shipping_trade_partner.CARRIER_ZIP ,
shipping_trade_partner.CARRIER_COUNTRY ,
shipping_trade_partner.CARRIER_CONTACT ,
shipping_trade_partner.CARRIER_FAX ,
shipping_trade_partner.CARRIER_PHONE ,
shipping_trade_partner.CARRIER_EMAIL ,
shipping_trade_partner.CARRIER_REF,
shipping_trade_partner.IS_APPOINTMENT  FROM `shipping_order` AS  shipping_order  JOIN 
`shipping_udf` AS shipping_udf ON shipping_udf.SHIPPING_ORDER_ID=shipping_order.SHIPPING_ORDER_ID JOIN
`shipping_trade_partner` AS shipping_trade_partner ON shipping_udf.SHIPPING_ORDER_ID=shipping_trade_partner.SHIPPING_ORDER_ID JOIN
`shipping_transport` AS shipping_transport  ON shipping_trade_partner.SHIPPING_ORDER_ID=shipping_transport.SHIPPING_ORDER_ID
 JOIN `shipping_stockup_detail` AS shipping_stockup_detail ON shipping_stockup_detail.SHIPPING_ORDER_ID=shipping_transport.SHIPPING_ORDER_ID
JOIN `location` AS location ON location.LOC=shipping_stockup_detail.LOC
WHERE shipping_udf.SO_UDF11='F' AND shipping_order.STOCKUP_STATUS_SC=30 AND IFNULL(shipping_transport.VEHICLE_NUMBER,'') = ''";


        /// <summary>
        /// 直接查询库存（可用数量 = 库存 - 分配 - 拣货 - 上架 - 占用 - 冻结），按SKU、存储区、库区汇总
        /// </summary>
        public static string SelectInventorySql
            = @"SELECT SkuId,AreaId,ZoneId, SUM(QTY) AS QTY FROM (SELECT inv_lot_loc_lpn_case.SKU_ID AS SkuId ,area_detail.area_id AS AreaId ,ZONE.ZONE_ID AS ZoneId,(inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY - inv_lot_loc_lpn_case.PICKED_QTY- inv_lot_loc_lpn_case.PUTAWAY_QTY - inv_lot_loc_lpn_case.TAKEUP_QTY - inv_lot_loc_lpn_case.HOLD_QTY) AS QTY FROM inv_lot_loc_lpn_case AS inv_lot_loc_lpn_case  JOIN location AS location ON inv_lot_loc_lpn_case.LOC=location.LOC JOIN zone AS zone ON location.ZONE_ID=zone.ZONE_ID JOIN area_detail AS area_detail ON area_detail.ZONE_ID=zone.ZONE_ID WHERE(inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY - inv_lot_loc_lpn_case.PICKED_QTY - inv_lot_loc_lpn_case.PUTAWAY_QTY - inv_lot_loc_lpn_case.TAKEUP_QTY - inv_lot_loc_lpn_case.HOLD_QTY) > 0 AND inv_lot_loc_lpn_case.sku_id IN ('{0}') AND location.LOC_USAGE_SC IN('PieceLoc','CasePieceLoc') {1} ) AS skustock GROUP BY SkuId,AreaId,ZoneId";



        /// <summary>
        /// 铁路月台捡货报表(随车同行客户)
        /// </summary>
        public static string SearchRailwayPlatformPickSql = @"SELECT a.SHIPPING_ORDER_ID,b.ORDER_TYPE_SC,a.OWNER_ID,a.SKU_ID,a.SKU_NAME,a.ALLOCATED_QTY,a.PICKED_QTY,a.SHIPPED_QTY,a.UOM_ID,a.PICK_ID,a.LPN_ID,c.SO_UDF2,a.PACK_QTY FROM shipping_pick_detail AS a 
        JOIN shipping_order AS b ON a.SHIPPING_ORDER_ID = b.SHIPPING_ORDER_ID 
        JOIN shipping_udf AS c ON c.SHIPPING_ORDER_ID = a.SHIPPING_ORDER_ID
        WHERE a.PICKED_QTY >0 AND c.SO_UDF10 = '0' {0}";

        //拆零作业中可能为空的货位
        public static string VALVATRA_EMPTY_LOC = @"SELECT  L.LOC,SUM(INV.INV_QTY) AS INV_QTY FROM LOCATION L 
LEFT JOIN INV_LOT_LOC_LPN_CASE INV ON L.LOC = INV.LOC 
WHERE L.PASSAGE <= {0}  AND L.STATUS = 'OK' AND L.IS_ACTIVE = 'Y'
GROUP BY L.LOC  
HAVING INV_QTY = 0 OR INV_QTY IS NULL 
ORDER BY PASSAGE DESC 
LIMIT {1}";

        //装卸车查询可用波次
        public static string VALVATRA_LOAD_PICK_DETAIL = @"SELECT ld.LOAD_ID,ld.LOAD_QTY,sdf.SOD_UDF1 FROM load_order_detail ld JOIN shipping_pick_detail spd ON ld.PICK_ID = spd.PICK_ID JOIN shipping_detail_udf sdf ON (spd.SHIPPING_ORDER_ID = sdf.SHIPPING_ORDER_ID AND spd.ORDER_LINE_ID = sdf.LINE_ID) WHERE ld.LOAD_ID='{0}'";

        //一检信息数据
        public static string GET_INSPECTION_DATA = "SELECT r.RECEIPT_ID,r.EXTERNAL_RECEIPT_ID,r.OWNER_ID,RECEIPT_TYPE_SC,EXPECTED_ARRIVAL_DATE,SKU_COUNT,VENDOR_ID,VENDOR_NAME,r.CREATED_DATE,TOTAL_EXPECTED_QTY,SUM(IFNULL(rdf.RD_UDF10,0)) AS TOTAL_CHECK_QTY,TOTAL_EXPECTED_QTY-SUM(IFNULL(rdf.RD_UDF10,0)) AS REMAINING_CHECK_QTY FROM receipt r JOIN receipt_detail_udf rdf ON r.RECEIPT_ID =  rdf.RECEIPT_ID WHERE 1=1 #WHERE# GROUP BY r.RECEIPT_ID #HAVING# ORDER BY REMAINING_CHECK_QTY #LIMIT#";

        //二检信息数据
        public static string GET_SECOND_INSPECTION_DATA =
            "SELECT qdh.* FROM qc_detail_history qdh JOIN receipt r ON qdh.RECEIPT_ID = r.RECEIPT_ID WHERE IFNULL(qdh.UDF1,0) < QC_QTY #WHERE# ORDER BY qdh.EXTERNAL_RECEIPT_ID DESC,qdh.UDF2 ASC #LIMIT#";
    }
}
