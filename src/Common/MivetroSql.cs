/*
 * Holds two SQL text templates, both kept as public static strings that callers format or run
 * as-is. The sku inventory query takes string.Format arguments: {0} is the sku id, used twice, and
 * {1},{2} fill a MySQL-style LIMIT as offset then row count.
 */
namespace SCM.WMS7.Service.Common
{
    public class MivetroSql
    {
        #region 查询sku库存汇总
        /// <summary>
        /// Sums INV_QTY and counts distinct cases per owner, sku, location, LPN, the two lot
        /// attributes and the pack-level-1 UOM. The LEFT JOIN with E.LOC IS NULL drops any
        /// location/LPN that still has a stockup line below status 30 in a PalletRack location. For
        /// example, {1}=20 and {2}=10 returns groups 21 to 30.
        /// </summary>
        public static string MIVETRO_SKU_INV_SUM_QUERY = @"SELECT A.OWNER_ID,A.SKU_ID,C.SKU_NAME,A.LOC,A.LPN_ID,B.LOT_ATTR01,B.LOT_ATTR02,SUM(INV_QTY) AS INV_QTY,
        COUNT(DISTINCT A.CASE_ID) AS CASE_COUNT,D.UOM_ID
        FROM INV_LOT_LOC_LPN_CASE AS A 
        JOIN LOT_ATTRIBUTE AS B ON A.LOT=B.LOT
        JOIN SKU AS C ON A.OWNER_ID=C.OWNER_ID AND A.SKU_ID=C.SKU_ID
        JOIN PACK_DETAIL AS D ON B.PACK_ID = D.PACK_ID AND D.PACK_LEVEL = '1'
        LEFT JOIN (SELECT A.LOC,A.LPN_ID,A.SKU_ID FROM SHIPPING_STOCKUP_DETAIL AS A JOIN  LOCATION AS B ON A.LOC = B.LOC WHERE A.SKU_ID = '{0}' AND A.STOCKUP_STATUS_SC < 30 
        AND B.LOC_CATEGORY_SC = 'PalletRack') AS E ON E.LOC = A.LOC AND E.LPN_ID = A.LPN_ID AND E.SKU_ID = A.SKU_ID
        WHERE A.INV_QTY >0 AND A.SKU_ID = '{0}' AND E.LOC IS NULL
        GROUP BY A.OWNER_ID,A.SKU_ID,C.SKU_NAME,A.LOC,A.LPN_ID,B.LOT_ATTR01,B.LOT_ATTR02,D.UOM_ID LIMIT {1},{2}"; 
        #endregion

        #region 单据出货暂存区查询
        /// <summary>
        /// Finds PL05 orders at status 10 whose stockup status is 30 and which have stockup lines
        /// in zones with Z_UDF1 'A'. The inner zone join discards lines without a location. Each
        /// matching stockup line yields a row, so one order can repeat.
        /// </summary>
        public static string MIVETRO_SHIPPING_STOCKUP_ZONE_QUERY = @"SELECT
                                                                        o.*,
                                                                        detail.* ,
                                                                        udf.*
                                                                    FROM
                                                                        shipping_order AS o
                                                                        LEFT JOIN shipping_order_detail AS detail ON detail.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID
                                                                        JOIN shipping_stockup_detail AS stockup ON stockup.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID 
                                                                        AND stockup.SKU_ID = detail.SKU_ID
                                                                        LEFT JOIN location ON location.loc = stockup.loc
                                                                        JOIN zone ON zone.ZONE_ID = location.ZONE_ID 
                                                                        AND Z_UDF1 = 'A' 
                                                                        LEFT JOIN shipping_udf as udf on udf.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID
                                                                    WHERE
                                                                        o.ORDER_TYPE_SC = 'PL05' 
                                                                        AND o.ORDER_STATUS_SC = 10 AND o.STOCKUP_STATUS_SC = 30"; 
        #endregion
    }
}
