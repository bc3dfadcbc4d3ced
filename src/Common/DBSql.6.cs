using System;

namespace SCM.WMS7.Service.Common
{
    public partial class DBSql
    {
        #region 入库单SQL
        /// <summary>
        /// 订单类型
        /// </summary>
        public static string in_ReceiptTypeSql = "SELECT DISTINCT  a.IS_DEFAULT,a.SEQ_NO,b.OWNER_ID,b.RECEIPT_TYPE_SC,b.RECEIPT_TYPE_DESCR FROM OWNER_TYPE_SETTING a JOIN OWNER_RP_SETTING b ON a.OWNER_ID=b.OWNER_ID AND a.OWNER_ORDER_TYPE_SC = b.RECEIPT_TYPE_SC WHERE a.IS_ACTIVE='Y' AND b.IS_ACTIVE='Y' AND a.OWNER_ID='{0}' AND TYPE_ID_SC='ASN' ORDER BY a.IS_DEFAULT DESC,a.SEQ_NO ASC";
        /// <summary>
        /// 约束条件
        /// </summary>
        public static string in_ConstraintsSql = @"SELECT DISTINCT RECEIPT.RECEIPT_ID 
                                                    FROM RECEIPT
                                                    JOIN RECEIPT_UDF
                                                    ON RECEIPT.RECEIPT_ID= RECEIPT_UDF.RECEIPT_ID
                                                    JOIN receipt_trade_partner
                                                    ON RECEIPT.RECEIPT_ID=receipt_trade_partner.RECEIPT_ID
                                                    JOIN receipt_arrival
                                                    ON RECEIPT.RECEIPT_ID=receipt_arrival.RECEIPT_ID
                                                    JOIN receipt_transport
                                                    ON RECEIPT.RECEIPT_ID=receipt_transport.RECEIPT_ID
                                                    LEFT JOIN receipt_detail
                                                    ON RECEIPT.RECEIPT_ID=receipt_detail.RECEIPT_ID
                                                    LEFT JOIN receipt_detail_udf
                                                    ON RECEIPT.RECEIPT_ID=receipt_detail_udf.RECEIPT_ID
                                                    LEFT JOIN receipt_detail_lot
                                                    ON RECEIPT.RECEIPT_ID=receipt_detail_lot.RECEIPT_ID
                                                    LEFT JOIN receipt_detail_lpn
                                                    ON RECEIPT.RECEIPT_ID=receipt_detail_lpn.RECEIPT_ID
                                                    WHERE 1=1 {0};";
        #endregion

        #region 订单SQL
        /// <summary>
        /// 订单类型
        /// </summary>
        public static string out_OrderTypeSql = "SELECT DISTINCT a.IS_DEFAULT,a.SEQ_NO,b.OWNER_ID,b.ORDER_TYPE_SC,b.ORDER_TYPE_DESCR FROM OWNER_TYPE_SETTING a JOIN OWNER_OP_SETTING b ON a.OWNER_ID=b.OWNER_ID AND a.OWNER_ORDER_TYPE_SC = b.ORDER_TYPE_SC WHERE a.IS_ACTIVE='Y' AND b.IS_ACTIVE='Y'AND a.OWNER_ID='{0}' AND TYPE_ID_SC='SO' ORDER BY a.IS_DEFAULT DESC,a.SEQ_NO ASC";
        #endregion

        #region 波次SQL

        public static string out_ProduceDayMySql = @"  AND (CASE WHEN LOT_ATTRIBUTE.PRODUCE_DATE IS NULL OR IFNULL({0},0) <= 0 THEN 1 ELSE (CASE WHEN CONVERT(TIMESTAMPDIFF(DAY,IFNULL(LOT_ATTRIBUTE.PRODUCE_DATE,NOW()),NOW()),DECIMAL) <= {0} THEN 1 ELSE 2 END) END)=1 ";
        public static string out_ProduceDayOracle = @"  AND ROUND(TO_NUMBER(SYSDATE-NVL(LOT_ATTRIBUTE.PRODUCE_DATE,SYSDATE))) <= {0} ";

        /// <summary>
        /// 分配的时候，判断保质期天数，生产日期距离今天为天数，如果这天数 小于等于 商品的保质期的天数就可以出库，否则就不能出库
        /// </summary>
        public static string out_AllocateWhereMySql = @" AND (CASE WHEN (CASE '{0}' WHEN '0' THEN (CASE IFNULL(SKU_RULE.IS_SHELF_LIFE,'N') WHEN 'Y' THEN IFNULL(SKU_RULE.SHELF_LIFE_OT_DAYS,0) ELSE 0 END) ELSE {0} END) > 0 THEN(
                                                     CASE WHEN LOT_ATTRIBUTE.EXPIRE_DATE IS NULL THEN(
                                                     CASE WHEN LOT_ATTRIBUTE.PRODUCE_DATE IS NULL THEN TRUE
                                                     ELSE TIMESTAMPDIFF(DAY, NOW(), DATE_ADD(LOT_ATTRIBUTE.PRODUCE_DATE, INTERVAL IFNULL(SKU_RULE.SHELF_LIFE_DAYS, 0) DAY)) >=
                                                     (CASE '{0}' WHEN '0' THEN(CASE IFNULL(SKU_RULE.IS_SHELF_LIFE,'N') WHEN 'Y' THEN IFNULL(SKU_RULE.SHELF_LIFE_OT_DAYS,0) ELSE 0 END) ELSE {0} END)  END) ELSE
                                                     TIMESTAMPDIFF(DAY, NOW(), LOT_ATTRIBUTE.EXPIRE_DATE) >=
                                                     (CASE '{0}' WHEN '0' THEN(CASE IFNULL(SKU_RULE.IS_SHELF_LIFE,'N') WHEN 'Y' THEN IFNULL(SKU_RULE.SHELF_LIFE_OT_DAYS,0) ELSE 0 END) ELSE {0} END)  END) ELSE TRUE END ) ";
        /// <summary>
        /// 分配的时候，判断保质期天数，当期日期或生产日期距离今天为天数，如果这天数 小于等于 商品的保质期的天数就可以出库，否则就不能出库
        /// </summary>
        public static string out_AllocateWhereOracle = @"AND (CASE WHEN NVL(SKU_RULE.IS_SHELF_LIFE,'N')='Y' THEN 
                                                              (
                                                                  CASE WHEN  LOT_ATTRIBUTE.EXPIRE_DATE IS NOT NULL THEN
                                                                    (CASE WHEN ROUND(LOT_ATTRIBUTE.EXPIRE_DATE-SYSDATE) >= {0} THEN 1 ELSE 2 END)
                                                                   WHEN  LOT_ATTRIBUTE.PRODUCE_DATE IS NOT NULL THEN
                                                                    (CASE WHEN ROUND((LOT_ATTRIBUTE.PRODUCE_DATE + NVL(SKU_RULE.SHELF_LIFE_DAYS, 0)) - SYSDATE) >= {0} THEN 1 ELSE 2 END)
                                                                    ELSE 1 END
                                                              )
                                                              ELSE 1 END) =1";
        #endregion

        #region 备货明细SQL
        /// <summary>
        /// 备货明细
        /// </summary>
        public static string waveStockupDetailList = @"SELECT
                                                      shipping_order.WAVE_ID                 AS WAVE_ID,
                                                      location.LOC_GROUP                     AS LOC_GROUP,
                                                      ''                                     AS PK_LOGICAL_LOC,
                                                      shipping_stockup_detail.TO_LPN_ID      AS TO_LPN_ID,
                                                      shipping_stockup_detail.RELEASE_STATUS AS RELEASE_STATUS,
                                                      shipping_trade_partner.CUSTOMER_ID     AS CUSTOMER_ID,
                                                      shipping_trade_partner.CUSTOMER_NAME   AS CUSTOMER_NAME,
                                                      shipping_stockup_detail.STOCKUP_QTY    AS STOCKUP_QTY,
                                                      0 AS STOCKUP_WGT,
                                                      0 AS STOCKUP_VOL,
                                                      0 AS STOCKUP_CASE,
                                                      0 AS STOCKUP_LNUM,
                                                      p3.PACK_QTY AS P3_PACK_QTY,
                                                      p3.LENGTH, 
                                                      p3.WIDTH,
                                                      p3.HEIGHT,
                                                      p3.TARE AS TARE3,
                                                      p3.VOLUME AS VOLUME3,
                                                      p6.PACK_QTY AS P6_PACK_QTY,
                                                      customer.PALLET_WEIGHT_LIMIT           AS PALLET_WEIGHT_LIMIT,
                                                      '' AS PREC_WEIGHT,
                                                      customer.PALLET_VOLUME_LIMIT           AS PALLET_VOLUME_LIMIT,
                                                      '' AS PREC_VOLUME,
                                                      shipping_stockup_detail.PICK_AREA      AS PICK_AREA,
                                                      p7.PICK_MODE AS PICK_MODE,
                                                      dtl.LOC_CONVERGE                       AS LOC_CONVERGE,
                                                      dtl.IS_SAMPLED                         AS IS_SAMPLED
                                                    FROM shipping_stockup_detail
                                                    LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = shipping_stockup_detail.SHIPPING_ORDER_ID
                                                    LEFT JOIN shipping_trade_partner ON shipping_trade_partner.SHIPPING_ORDER_ID = shipping_stockup_detail.SHIPPING_ORDER_ID
                                                    LEFT JOIN customer ON customer.CUSTOMER_ID = shipping_trade_partner.CUSTOMER_ID
                                                    LEFT JOIN location ON location.LOC = shipping_stockup_detail.LOC 
                                                    LEFT JOIN pack_detail p3 ON p3.PACK_ID = shipping_stockup_detail.PACK_ID AND p3.PACK_LEVEL = '3'
                                                    LEFT JOIN pack_detail p6 ON p6.PACK_ID = shipping_stockup_detail.PACK_ID AND p6.PACK_LEVEL = '6'
                                                    LEFT JOIN shipping_container p7 ON p7.SHIPPING_CONTAINER_ID = shipping_stockup_detail.TO_LPN_ID
                                                    LEFT JOIN wave_stockup_lpn_sampled_dtl dtl ON shipping_stockup_detail.WAVE_ID = dtl.WAVE_ID AND shipping_stockup_detail.TO_LPN_ID = dtl.LPN_ID
                                                    WHERE ((shipping_stockup_detail.STOCKUP_MODE = 'CASE') OR IFNULL(shipping_stockup_detail.STOCKUP_MODE,'N')='N') {0} ";

        /// <summary>
        /// 备货明细
        /// </summary>
        public static string waveStockupDetailPackLevelList = @"SELECT
                                                                shipping_order.WAVE_ID                 AS WAVE_ID,
                                                                location.LOC_GROUP                     AS LOC_GROUP,
                                                                ''                                     AS PK_LOGICAL_LOC,
                                                                shipping_stockup_detail.TO_LPN_ID      AS TO_LPN_ID,
                                                                shipping_stockup_detail.RELEASE_STATUS AS RELEASE_STATUS,
                                                                shipping_trade_partner.CUSTOMER_ID     AS CUSTOMER_ID,
                                                                shipping_trade_partner.CUSTOMER_NAME   AS CUSTOMER_NAME,
                                                                shipping_stockup_detail.STOCKUP_QTY    AS STOCKUP_QTY,
                                                                CASE WHEN IFNULL(shipping_stockup_detail.PACK_LEVEL,'3') >= 3 THEN '3'  ELSE IFNULL(shipping_stockup_detail.PACK_LEVEL,'3') END AS PACK_LEVEL,
                                                                0 AS STOCKUP_WGT,
                                                                0 AS STOCKUP_VOL,
                                                                0 AS STOCKUP_CASE,
                                                                0 AS STOCKUP_LNUM,
                                                                p3.PACK_QTY AS P3_PACK_QTY,
                                                                p3.LENGTH, 
                                                                p3.WIDTH,
                                                                p3.HEIGHT,
                                                                p3.TARE AS TARE3,
                                                                p3.VOLUME AS VOLUME3,
                                                                CASE WHEN p6.TARE<=0 OR p6.VOLUME<=0 THEN p3.TARE ELSE p6.TARE END  AS PL_TARE,
                                                                CASE WHEN p6.TARE<=0 OR p6.VOLUME<=0 THEN p3.VOLUME ELSE p6.VOLUME END AS PL_VOLUME,
                                                                CASE WHEN p6.TARE<=0 OR p6.VOLUME<=0 THEN p3.PACK_QTY ELSE p6.PACK_QTY END  AS P6_PACK_QTY,
                                                                customer.PALLET_WEIGHT_LIMIT           AS PALLET_WEIGHT_LIMIT,
                                                                '' AS PREC_WEIGHT,
                                                                customer.PALLET_VOLUME_LIMIT           AS PALLET_VOLUME_LIMIT,
                                                                '' AS PREC_VOLUME,
                                                                shipping_stockup_detail.PICK_AREA      AS PICK_AREA,
                                                                p7.PICK_MODE AS PICK_MODE,
                                                                dtl.LOC_CONVERGE                       AS LOC_CONVERGE,
                                                                dtl.IS_SAMPLED                         AS IS_SAMPLED
                                                                FROM shipping_stockup_detail
                                                                LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = shipping_stockup_detail.SHIPPING_ORDER_ID
                                                                LEFT JOIN shipping_trade_partner ON shipping_trade_partner.SHIPPING_ORDER_ID = shipping_stockup_detail.SHIPPING_ORDER_ID
                                                                LEFT JOIN customer ON customer.CUSTOMER_ID = shipping_trade_partner.CUSTOMER_ID
                                                                LEFT JOIN location ON location.LOC = shipping_stockup_detail.LOC 
                                                                LEFT JOIN pack_detail p3 ON p3.PACK_ID = shipping_stockup_detail.PACK_ID AND p3.PACK_LEVEL = '3'
                                                                LEFT JOIN pack_detail p6 ON p6.PACK_ID = shipping_stockup_detail.PACK_ID AND p6.PACK_LEVEL = (CASE WHEN IFNULL(shipping_stockup_detail.PACK_LEVEL,'3')>'3' THEN '3' ELSE IFNULL(shipping_stockup_detail.PACK_LEVEL,'3') END)
                                                                LEFT JOIN shipping_container p7 ON p7.SHIPPING_CONTAINER_ID = shipping_stockup_detail.TO_LPN_ID
                                                                LEFT JOIN wave_stockup_lpn_sampled_dtl dtl ON shipping_stockup_detail.WAVE_ID = dtl.WAVE_ID AND shipping_stockup_detail.TO_LPN_ID = dtl.LPN_ID
                                                                WHERE ((shipping_stockup_detail.STOCKUP_MODE = 'CASE') OR IFNULL(shipping_stockup_detail.STOCKUP_MODE,'N')='N') {0} ";
        #endregion

        #region EXCEL导入
        public static string skuBarcodeMySQL = "SELECT * FROM SKU LEFT JOIN SKU_BARCODE ON SKU_BARCODE.OWNER_ID = SKU.OWNER_ID AND SKU_BARCODE.SKU_ID = SKU.SKU_ID WHERE SKU.SKU_ID ='{0}' OR B_UDF1 = '{0}' OR  B_UDF2 = '{0}' OR  B_UDF3 = '{0}' OR  B_UDF4 = '{0}' OR  B_UDF5 = '{0}' OR  B_UDF6 = '{0}' OR \r\n                                                                      B_UDF7 = '{0}' OR  B_UDF8 = '{0}' OR  B_UDF9 = '{0}' OR  B_UDF10 = '{0}' OR  B_UDF11 = '{0}' OR  B_UDF12 = '{0}' OR B_UDF13 = '{0}' OR  B_UDF14 = '{0}' OR  B_UDF15 = '{0}' LIMIT 1";

        public static string skuBarcodeOracle = "SELECT * FROM SKU LEFT JOIN SKU_BARCODE ON SKU_BARCODE.OWNER_ID = SKU.OWNER_ID AND SKU_BARCODE.SKU_ID = SKU.SKU_ID WHERE (SKU.SKU_ID='{0}' OR B_UDF1 = '{0}' OR  B_UDF2 = '{0}' OR  B_UDF3 = '{0}' OR  B_UDF4 = '{0}' OR  B_UDF5 = '{0}' OR  B_UDF6 = '{0}' OR \r\n                                                                      B_UDF7 = '{0}' OR  B_UDF8 = '{0}' OR  B_UDF9 = '{0}' OR  B_UDF10 = '{0}' OR  B_UDF11 = '{0}' OR  B_UDF12 = '{0}' OR B_UDF13 = '{0}' OR  B_UDF14 = '{0}' OR  B_UDF15 = '{0}')  AND  ROWNUM = 1 ";

        public static string inv_DpieceMysql = @"SELECT LOCATION.LOC FROM LOCATION LOCATION
                                        LEFT JOIN INV_SKU_LOC INV_SKU_LOC ON INV_SKU_LOC.LOC=LOCATION.LOC AND INV_SKU_LOC.INV_QTY>0
                                        WHERE LOCATION.LOC NOT IN (SELECT TO_LOC FROM REPLENISHMENT WHERE REPLENISHMENT_STATUS_SC IN('10','20','30') AND TO_LOC<> 'UNKNOWN')
                                        {0}
                                        GROUP BY LOCATION.LOC
                                        ORDER BY IFNULL(SUM(INV_SKU_LOC.INV_QTY),0) ASC,  LOCATION.LOC LIMIT {1}";

        public static string inv_DpieceSqlServer = @"SELECT TOP {1} LOCATION.LOC FROM LOCATION LOCATION
                                        LEFT JOIN INV_SKU_LOC INV_SKU_LOC ON INV_SKU_LOC.LOC=LOCATION.LOC AND INV_SKU_LOC.INV_QTY>0
                                        WHERE LOCATION.LOC NOT IN (SELECT TO_LOC FROM REPLENISHMENT WHERE REPLENISHMENT_STATUS_SC IN('10','20','30') AND TO_LOC<> 'UNKNOWN')
                                        {0}
                                        GROUP BY LOCATION.LOC
                                        ORDER BY IFNULL(SUM(INV_SKU_LOC.INV_QTY),0) ASC,  LOCATION.LOC";

        public static string inv_DpieceOracle = @"SELECT * FROM (SELECT LOCATION.LOC FROM LOCATION LOCATION
                                        LEFT JOIN INV_SKU_LOC INV_SKU_LOC ON INV_SKU_LOC.LOC=LOCATION.LOC AND INV_SKU_LOC.INV_QTY>0
                                        WHERE LOCATION.LOC NOT IN (SELECT TO_LOC FROM REPLENISHMENT WHERE REPLENISHMENT_STATUS_SC IN('10','20','30') AND TO_LOC<> 'UNKNOWN')
                                        {0}
                                        GROUP BY LOCATION.LOC
                                        ORDER BY NVL(SUM(INV_SKU_LOC.INV_QTY),0) ASC,LOCATION.LOC) WHERE ROWNUM <= {1}";
        #endregion

        #region INV

        public static string inv_Arranges = "SELECT inv_lot_loc_lpn_case.OWNER_ID,sku.SKU_NAME, inv_lot_loc_lpn_case.SKU_ID,inv_lot_loc_lpn_case.LOC,inv_lot_loc_lpn_case.LPN_ID, '1' AS AVAILABLE_COUNT, \r\n                                            SUM(((((inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY) - inv_lot_loc_lpn_case.PICKED_QTY) - inv_lot_loc_lpn_case.PUTAWAY_QTY) - inv_lot_loc_lpn_case.HOLD_QTY) - inv_lot_loc_lpn_case.TAKEUP_QTY) AS AVAILABLE_QTY,\r\n                                            lot_attribute.LOT_ATTR03,lot_attribute.LOT_ATTR05,LPN.LPN_UDF1,LPN.LPN_UDF2,lot_attribute.LOT_ATTR07,lot_attribute.LOT_ATTR15,lot_attribute.LOT_ATTR04,lot_attribute.LOT_ATTR09,lot_attribute.LOT_ATTR10,lot_attribute.LOT_ATTR12, '' AS TO_LOC,inv_lot_loc_lpn_case.LOT,inv_lot_loc_lpn_case.KEY_LOT\r\n                                             ,COUNT(inv_lot_loc_lpn_case.LPN_ID) AS AVAILABLE_COUNT\r\n                                            FROM inv_lot_loc_lpn_case  \r\n                                            LEFT JOIN lot_attribute ON lot_attribute.LOT=inv_lot_loc_lpn_case.LOT\r\n                                            LEFT JOIN sku ON (sku.OWNER_ID=lot_attribute.SKU_OWNER_ID OR sku.OWNER_ID=lot_attribute.OWNER_ID) AND sku.SKU_ID=lot_attribute.SKU_ID\r\n                                            LEFT JOIN LPN ON LPN.LPN_ID=inv_lot_loc_lpn_case.LPN_ID\r\n                                            WHERE inv_lot_loc_lpn_case.INV_QTY>0 AND inv_lot_loc_lpn_case.OWNER_ID='{0}' {1} \r\n                                            GROUP BY  inv_lot_loc_lpn_case.OWNER_ID,sku.SKU_NAME, inv_lot_loc_lpn_case.SKU_ID,inv_lot_loc_lpn_case.LOC,inv_lot_loc_lpn_case.LPN_ID,lot_attribute.LOT_ATTR03,lot_attribute.LOT_ATTR05,LPN.LPN_UDF1,LPN.LPN_UDF2,lot_attribute.LOT_ATTR07,lot_attribute.LOT_ATTR15,inv_lot_loc_lpn_case.LOT,inv_lot_loc_lpn_case.KEY_LOT\r\n                                            HAVING (SUM(((((inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY) - inv_lot_loc_lpn_case.PICKED_QTY) - inv_lot_loc_lpn_case.PUTAWAY_QTY) - inv_lot_loc_lpn_case.HOLD_QTY) - inv_lot_loc_lpn_case.TAKEUP_QTY)>0 ) >0  ";

        public static string inv_GroupLocSkuOrLotattr = @"SELECT INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,COUNT(INV_LOT_LOC_LPN_CASE.SKU_ID) INV_LINE_COUNT,SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) INV_QTY,SUM(INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY) ALLOCATED_QTY,
                                            SUM(INV_LOT_LOC_LPN_CASE.PICKED_QTY) PICKED_QTY,SUM(INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY) PUTAWAY_QTY,SUM(INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) TAKEUP_QTY,SUM(INV_LOT_LOC_LPN_CASE.HOLD_QTY) HOLD_QTY,
                                            SUM(INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY
                                            {0}
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            WHERE (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0 {1}
                                            GROUP BY INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2 {0}";

        public static string inv_GroupInvByOwnerSku = @"SELECT IL.OWNER_ID, IL.SKU_OWNER_ID, IL.SKU_ID, SUM(IL.INV_QTY) INV_QTY,
                                            SUM(CASE WHEN LA.SKU_PROPERTY = 'OK' THEN INV_QTY-HOLD_QTY ELSE 0 END) AVAILABLE_QTY,
                                            SUM(CASE WHEN LA.SKU_PROPERTY != 'OK' THEN INV_QTY ELSE HOLD_QTY END) UNAVAILABLE_QTY
                                            FROM INV_LOT_LOC_LPN_CASE  IL LEFT JOIN LOT_ATTRIBUTE  LA ON LA.LOT=IL.LOT
                                            WHERE IL.INV_QTY > 0 AND IL.OWNER_ID = '{0}' AND IL.SKU_ID IN ('{1}')
                                            GROUP BY IL.OWNER_ID, IL.SKU_OWNER_ID, IL.SKU_ID";

        public static string inv_GroupAvailableInvByOwner = @"SELECT OWNER_ID, SKU_OWNER_ID, SUM(INV_QTY-ALLOCATED_QTY-PICKED_QTY-PUTAWAY_QTY-HOLD_QTY-TAKEUP_QTY) AVAILABLE_QTY,SUM(ALLOCATED_QTY) ALLOCATED_QTY
                                            FROM INV_LOT_LOC_LPN_CASE 
                                            WHERE OWNER_ID = '{0}'
                                            GROUP BY OWNER_ID, SKU_OWNER_ID";


        public static string inv_InvHistoryIsBillingN = @"SELECT * FROM INVENTORY_HISTORY WHERE CREATED_DATE >= DATE_SUB(NOW(), INTERVAL {0} DAY) AND IS_BILLING = 'N'";
        public static string inv_InvHistoryIsBillingNOracle = @"SELECT * FROM INVENTORY_HISTORY WHERE CREATED_DATE >= SYSDATE - {0} AND IS_BILLING = 'N'";


        public static string inv_GroupInvHistoryInvByOwner = @"SELECT * FROM (SELECT OWNER_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= DATE_SUB(NOW(), INTERVAL {1} DAY) AND IS_BILLING = 'N' {2}) AS A WHERE OWNER_ID IS NOT NULL";
        public static string inv_GroupInvHistoryInvByOwnerOracle = @"SELECT * FROM (SELECT OWNER_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= SYSDATE - {1} AND IS_BILLING = 'N' {2}) A WHERE OWNER_ID IS NOT NULL";


        public static string inv_GroupInvHistoryInvByCustomer = @"SELECT * FROM (SELECT CUSTOMER_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= DATE_SUB(NOW(), INTERVAL {1} DAY) AND IS_BILLING = 'N'{2}) AS A WHERE CUSTOMER_ID IS NOT NULL";
        public static string inv_GroupInvHistoryInvByCustomerOracle = @"SELECT * FROM (SELECT CUSTOMER_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= SYSDATE - {1} AND IS_BILLING = 'N'{2}) A WHERE CUSTOMER_ID IS NOT NULL";


        public static string inv_GroupInvHistoryInvByVendor = @"SELECT * FROM (SELECT VENDOR_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= DATE_SUB(NOW(), INTERVAL {1} DAY) AND IS_BILLING = 'N' {2}) AS A WHERE VENDOR_ID IS NOT NULL";
        public static string inv_GroupInvHistoryInvByVendorOracle = @"SELECT * FROM (SELECT VENDOR_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= SYSDATE - {1} AND IS_BILLING = 'N' {2}) A WHERE VENDOR_ID IS NOT NULL";


        public static string inv_GroupInvHistoryInvByEntity = @"SELECT * FROM (SELECT BILLING_ENTITY_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= DATE_SUB(NOW(), INTERVAL {1} DAY) AND IS_BILLING = 'N' {2}) AS A WHERE BILLING_ENTITY_ID IS NOT NULL";
        public static string inv_GroupInvHistoryInvByEntityOracle = @"SELECT * FROM (SELECT BILLING_ENTITY_ID, INV_DAY, STORAGE_GEN_MODE,RECEIPT_ID{0} FROM INVENTORY_HISTORY WHERE CREATED_DATE >= SYSDATE - {1} AND IS_BILLING = 'N' {2}) A WHERE BILLING_ENTITY_ID IS NOT NULL";

        public static string inv_card_main = @"SELECT * FROM (SELECT REPLACE(CONVERT(UUID() USING UTF8MB4),'-','') AS GUID,
  INV_LOT_LOC_LPN_CASE.OWNER_ID     AS OWNER_ID,
  INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AS SKU_OWNER_ID,
  OWNER.OWNER_NAME            AS OWNER_NAME,
  INV_LOT_LOC_LPN_CASE.SKU_ID       AS SKU_ID,
  SKU.SKU_NAME                      AS SKU_NAME,
  SKU.SKU_NAME2                     AS SKU_NAME2,
  LOT_ATTRIBUTE.LOT_ATTR15          AS LOT_ATTR15,
  INV_LOT_LOC_LPN_CASE.LOC          AS LOC,
  SUM((((((INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY) - INV_LOT_LOC_LPN_CASE.PICKED_QTY) - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY) - INV_LOT_LOC_LPN_CASE.HOLD_QTY) - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)) AS AVAILABLE_QTY,
  SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
  SUM(INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY) AS ALLOCATED_QTY,
  SUM(INV_LOT_LOC_LPN_CASE.PICKED_QTY) AS PICKED_QTY,
  SUM(INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS HOLD_QTY,
  LOT_ATTRIBUTE.RECEIPT_ID          AS RECEIPT_ID,
  SKU.SKU_CLASS_ID                  AS SKU_CLASS_ID
FROM INV_LOT_LOC_LPN_CASE
    LEFT JOIN LOT_ATTRIBUTE
      ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
   LEFT JOIN SKU
     ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID
          AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID 
      LEFT JOIN OWNER  ON OWNER.OWNER_ID = INV_LOT_LOC_LPN_CASE.OWNER_ID  
WHERE INV_LOT_LOC_LPN_CASE.OWNER_ID = '{0}' {1}
GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,OWNER.OWNER_NAME ,INV_LOT_LOC_LPN_CASE.LOC,LOT_ATTRIBUTE.RECEIPT_ID,LOT_ATTRIBUTE.LOT_ATTR15) AS A WHERE 1=1 {3} {2}";
        public static string inv_card_detail = @"SELECT REPLACE(CONVERT(UUID() USING UTF8MB4), '-', '') AS GUID,
    INV_LOT_LOC_LPN_CASE.OWNER_ID AS OWNER_ID,
    INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AS SKU_OWNER_ID,
    INV_LOT_LOC_LPN_CASE.SKU_ID AS SKU_ID,
    INV_LOT_LOC_LPN_CASE.LPN_ID AS LPN_ID,
    INV_LOT_LOC_LPN_CASE.LOC AS LOC,
    (
      (
        (
          (
            (
              INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY
            ) - INV_LOT_LOC_LPN_CASE.PICKED_QTY
          ) - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY
        ) - INV_LOT_LOC_LPN_CASE.HOLD_QTY
      ) - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY
    ) AS AVAILABLE_QTY,
    INV_LOT_LOC_LPN_CASE.INV_QTY AS INV_QTY,
    INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY AS ALLOCATED_QTY,
    INV_LOT_LOC_LPN_CASE.PICKED_QTY AS PICKED_QTY,
    INV_LOT_LOC_LPN_CASE.HOLD_QTY AS HOLD_QTY,
    LOT_ATTRIBUTE.RECEIPT_ID AS RECEIPT_ID,
    LOT_ATTRIBUTE.RECEIPT_DATE AS RECEIPT_DATE,
    LOT_ATTRIBUTE.RECEIPT_LINE_ID AS RECEIPT_LINE_ID,
    LOT_ATTRIBUTE.SKU_PROPERTY AS SKU_PROPERTY,
    LOT_ATTRIBUTE.EXTERNAL_LOT AS EXTERNAL_LOT,
    LOT_ATTRIBUTE.PRODUCE_DATE AS PRODUCE_DATE,
    LOT_ATTRIBUTE.EXPIRE_DATE AS EXPIRE_DATE,
    LOT_ATTRIBUTE.LOT_ATTR01 AS LOT_ATTR01,
    LOT_ATTRIBUTE.LOT_ATTR02 AS LOT_ATTR02,
    LOT_ATTRIBUTE.LOT_ATTR03 AS LOT_ATTR03,
    LOT_ATTRIBUTE.LOT_ATTR04 AS LOT_ATTR04,
    LOT_ATTRIBUTE.LOT_ATTR05 AS LOT_ATTR05,
    LOT_ATTRIBUTE.LOT_ATTR06 AS LOT_ATTR06,
    LOT_ATTRIBUTE.LOT_ATTR07 AS LOT_ATTR07,
    LOT_ATTRIBUTE.LOT_ATTR08 AS LOT_ATTR08,
    LOT_ATTRIBUTE.LOT_ATTR09 AS LOT_ATTR09,
    LOT_ATTRIBUTE.LOT_ATTR10 AS LOT_ATTR10,
    LOT_ATTRIBUTE.LOT_ATTR11 AS LOT_ATTR11,
    LOT_ATTRIBUTE.LOT_ATTR12 AS LOT_ATTR12,
    LOT_ATTRIBUTE.LOT_ATTR13 AS LOT_ATTR13,
    LOT_ATTRIBUTE.LOT_ATTR14 AS LOT_ATTR14,
    LOT_ATTRIBUTE.LOT_ATTR15 AS LOT_ATTR15,
    LOT_ATTRIBUTE.LOT_ATTR16 AS LOT_ATTR16,
    LOT_ATTRIBUTE.LOT_ATTR17 AS LOT_ATTR17,
    LOT_ATTRIBUTE.LOT_ATTR18 AS LOT_ATTR18,
    LOT_ATTRIBUTE.LOT_ATTR19 AS LOT_ATTR19,
    LOT_ATTRIBUTE.LOT_ATTR20 AS LOT_ATTR20,
    LOT_ATTRIBUTE.LOT_ATTR21 AS LOT_ATTR21,
    LOT_ATTRIBUTE.LOT_ATTR22 AS LOT_ATTR22,
    LOT_ATTRIBUTE.LOT_ATTR23 AS LOT_ATTR23,
    LOT_ATTRIBUTE.LOT_ATTR24 AS LOT_ATTR24,
    LOT_ATTRIBUTE.LOT_ATTR25 AS LOT_ATTR25,
    LOT_ATTRIBUTE.LOT_ATTR26 AS LOT_ATTR26,
    LOT_ATTRIBUTE.LOT_ATTR27 AS LOT_ATTR27,
    LOT_ATTRIBUTE.LOT_ATTR28 AS LOT_ATTR28,
    LOT_ATTRIBUTE.LOT_ATTR29 AS LOT_ATTR29,
    LOT_ATTRIBUTE.LOT_ATTR30 AS LOT_ATTR30,
    LOT_ATTRIBUTE.FACTORY_CODE AS FACTORY_CODE,
    LOT_ATTRIBUTE.STORAGE_LOCATION AS STORAGE_LOCATION,
    LPN.LPN_UDF1 AS LPN_UDF1,
    LPN.LPN_UDF2 AS LPN_UDF2,
    LPN.LPN_UDF3 AS LPN_UDF3,
    LPN.LPN_UDF4 AS LPN_UDF4,
    LPN.LPN_UDF5 AS LPN_UDF5,
    LPN.LPN_UDF6 AS LPN_UDF6,
    LPN.LPN_UDF7 AS LPN_UDF7,
    LPN.LPN_UDF8 AS LPN_UDF8,
    LPN.LPN_UDF9 AS LPN_UDF9,
    LPN.LPN_UDF10 AS LPN_UDF10,
    LPN.LPN_REMARK AS LPN_REMARK 
  FROM
    INV_LOT_LOC_LPN_CASE 
    LEFT JOIN LOT_ATTRIBUTE FORCE INDEX (PRIMARY) 
      ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT 
    LEFT JOIN SKU FORCE INDEX (PRIMARY) 
      ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID 
      AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID 
    LEFT JOIN LPN FORCE INDEX (PRIMARY) 
      ON INV_LOT_LOC_LPN_CASE.LPN_ID = LPN.LPN_ID WHERE INV_LOT_LOC_LPN_CASE.OWNER_ID = '{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID = '{1}'  AND INV_LOT_LOC_LPN_CASE.LOC = '{2}' {3}";

        public static string inv_lot_loc_lpn_case_Sql = " SELECT  INV_LOT_LOC_LPN_CASE.OWNER_ID, INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID, INV_LOT_LOC_LPN_CASE.SKU_ID, INV_LOT_LOC_LPN_CASE.LOT, INV_LOT_LOC_LPN_CASE.KEY_LOT, INV_LOT_LOC_LPN_CASE.LOC, INV_LOT_LOC_LPN_CASE.LPN_ID, INV_LOT_LOC_LPN_CASE.CASE_ID, INV_LOT_LOC_LPN_CASE.INV_QTY, INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY, INV_LOT_LOC_LPN_CASE.TAKEUP_QTY  \r\n FROM INV_LOT_LOC_LPN_CASE\r\n WHERE INV_LOT_LOC_LPN_CASE.INV_QTY>0 {0} ";
        #endregion

        #region 通用查询

        public static string vinvLotLocLpnSql = "SELECT uuid() GUID,\r\n  inv_lot_loc_lpn_case.OWNER_ID AS OWNER_ID,\r\n  owner.OWNER_NAME              AS OWNER_NAME,\r\n  inv_lot_loc_lpn_case.SKU_ID   AS SKU_ID,\r\n  sku.SKU_NAME                  AS SKU_NAME,\r\n  sku.SKU_NAME2                 AS SKU_NAME2,\r\n  inv_lot_loc_lpn_case.LOT      AS LOT,\r\n  inv_lot_loc_lpn_case.KEY_LOT  AS KEY_LOT,\r\n  inv_lot_loc_lpn_case.LOC      AS LOC,\r\n  inv_lot_loc_lpn_case.LPN_ID   AS LPN_ID,\r\n  SUM(inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY - inv_lot_loc_lpn_case.PICKED_QTY - inv_lot_loc_lpn_case.PUTAWAY_QTY - inv_lot_loc_lpn_case.HOLD_QTY - inv_lot_loc_lpn_case.TAKEUP_QTY) AS AVAILABLE_QTY,\r\n  SUM(inv_lot_loc_lpn_case.INV_QTY) AS INV_QTY,\r\n  SUM(inv_lot_loc_lpn_case.ALLOCATED_QTY) AS ALLOCATED_QTY,\r\n  SUM(inv_lot_loc_lpn_case.PICKED_QTY) AS PICKED_QTY,\r\n  SUM(inv_lot_loc_lpn_case.PUTAWAY_QTY) AS PUTAWAY_QTY,\r\n  SUM(inv_lot_loc_lpn_case.HOLD_QTY) AS HOLD_QTY,\r\n  lot_attribute.RECEIPT_ID      AS RECEIPT_ID,\r\n  lot_attribute.RECEIPT_LINE_ID AS RECEIPT_LINE_ID,\r\n  lot_attribute.SKU_PROPERTY    AS SKU_PROPERTY,\r\n  lot_attribute.EXTERNAL_LOT    AS EXTERNAL_LOT,\r\n  lot_attribute.PRODUCE_DATE    AS PRODUCE_DATE,\r\n  lot_attribute.EXPIRE_DATE     AS EXPIRE_DATE,\r\n  lot_attribute.LOT_ATTR01      AS LOT_ATTR01,\r\n  lot_attribute.LOT_ATTR02      AS LOT_ATTR02,\r\n  lot_attribute.LOT_ATTR03      AS LOT_ATTR03,\r\n  lot_attribute.LOT_ATTR04      AS LOT_ATTR04,\r\n  lot_attribute.LOT_ATTR05      AS LOT_ATTR05,\r\n  lot_attribute.LOT_ATTR06      AS LOT_ATTR06,\r\n  lot_attribute.LOT_ATTR07      AS LOT_ATTR07,\r\n  lot_attribute.LOT_ATTR08      AS LOT_ATTR08,\r\n  lot_attribute.LOT_ATTR09      AS LOT_ATTR09,\r\n  lot_attribute.LOT_ATTR10      AS LOT_ATTR10,\r\n  lot_attribute.LOT_ATTR11      AS LOT_ATTR11,\r\n  lot_attribute.LOT_ATTR12      AS LOT_ATTR12,\r\n  lot_attribute.LOT_ATTR13      AS LOT_ATTR13,\r\n  lot_attribute.LOT_ATTR14      AS LOT_ATTR14,\r\n  lot_attribute.LOT_ATTR15      AS LOT_ATTR15,\r\n  lot_attribute.LOT_ATTR16      AS LOT_ATTR16,\r\n  lot_attribute.LOT_ATTR17      AS LOT_ATTR17,\r\n  lot_attribute.LOT_ATTR18      AS LOT_ATTR18,\r\n  lot_attribute.LOT_ATTR19      AS LOT_ATTR19,\r\n  lot_attribute.LOT_ATTR20      AS LOT_ATTR20,\r\n  lot_attribute.LOT_ATTR21      AS LOT_ATTR21,\r\n  lot_attribute.LOT_ATTR22      AS LOT_ATTR22,\r\n  lot_attribute.LOT_ATTR23      AS LOT_ATTR23,\r\n  lot_attribute.LOT_ATTR24      AS LOT_ATTR24,\r\n  lot_attribute.LOT_ATTR25      AS LOT_ATTR25,\r\n  lot_attribute.LOT_ATTR26      AS LOT_ATTR26,\r\n  lot_attribute.LOT_ATTR27      AS LOT_ATTR27,\r\n  lot_attribute.LOT_ATTR28      AS LOT_ATTR28,\r\n  lot_attribute.LOT_ATTR29      AS LOT_ATTR29,\r\n  lot_attribute.LOT_ATTR30      AS LOT_ATTR30,\r\n  lot_attribute.FACTORY_CODE    AS FACTORY_CODE,\r\n  lot_attribute.STORAGE_LOCATION AS STORAGE_LOCATION,\r\n  lot_attribute.RECEIPT_DATE    AS RECEIPT_DATE,\r\n  lot_attribute.LOT_SOURCE      AS LOT_SOURCE,\r\n  lot_attribute.VENDOR_ID       AS VENDOR_ID,\r\n  vendor.VENDOR_NAME            AS VENDOR_NAME,\r\n  sku.SKU_CLASS_ID              AS SKU_CLASS_ID,\r\n  MAX(CAST(IFNULL(sku_rule.SHELF_LIFE_DAYS,0) AS DECIMAL(9,0))) AS SHELF_LIFE_DAYS,\r\n  MAX(CAST(IFNULL(sku_rule.INV_WARNING_DAYS,0) AS DECIMAL(9,0))) AS INV_WARNING_DAYS,\r\n  MAX(CAST((CASE WHEN ISNULL(lot_attribute.RECEIPT_DATE) THEN 0 ELSE TIMESTAMPDIFF(DAY,lot_attribute.RECEIPT_DATE,NOW()) END) AS DECIMAL(9,0))) AS INV_DAYS,\r\n  MAX(CAST((CASE WHEN (ISNULL(lot_attribute.EXPIRE_DATE) AND\r\n      ISNULL(lot_attribute.PRODUCE_DATE)) THEN NULL ELSE (CASE WHEN (ISNULL(lot_attribute.EXPIRE_DATE) = 0) THEN (TIMESTAMPDIFF(DAY, DATE_FORMAT(NOW(), '%Y-%m-%d'), DATE_FORMAT(lot_attribute.EXPIRE_DATE, '%Y-%m-%d'))) WHEN (ISNULL(lot_attribute.PRODUCE_DATE) = 0) THEN (TIMESTAMPDIFF(DAY, DATE_FORMAT(NOW(), '%Y-%m-%d'), (DATE_FORMAT(lot_attribute.PRODUCE_DATE, '%Y-%m-%d') + INTERVAL IFNULL(sku_rule.SHELF_LIFE_DAYS, 0) DAY))) ELSE NULL END) END) AS decimal(9, 0))) AS EXPIRE_DAYS,\r\n  sku_barcode.B_UDF1            AS B_UDF1,\r\n  location.ZONE_ID              AS ZONE_ID,\r\n  pack_detail.UOM_ID            AS UOM_ID,\r\n  uom.UOM_NAME                  AS UOM_NAME,\r\n  lot_attribute.FIRST_RECEIPT_DATE    AS FIRST_RECEIPT_DATE,\r\n  location.LOC_GROUP              AS LOC_GROUP\r\nFROM inv_lot_loc_lpn_case\r\n           JOIN lot_attribute\r\n             ON lot_attribute.LOT = inv_lot_loc_lpn_case.LOT\r\n          JOIN sku\r\n            ON sku.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID\r\n                 AND sku.SKU_ID = inv_lot_loc_lpn_case.SKU_ID\r\n         JOIN sku_rule\r\n           ON sku_rule.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID\r\n                AND sku_rule.SKU_ID = inv_lot_loc_lpn_case.SKU_ID\r\n        JOIN location\r\n          ON location.LOC = inv_lot_loc_lpn_case.LOC\r\n       LEFT JOIN sku_barcode\r\n         ON sku.OWNER_ID = sku_barcode.OWNER_ID\r\n              AND sku.SKU_ID = sku_barcode.SKU_ID\r\n      JOIN owner\r\n        ON owner.OWNER_ID = inv_lot_loc_lpn_case.OWNER_ID\r\n     LEFT JOIN vendor\r\n       ON vendor.VENDOR_ID = lot_attribute.VENDOR_ID\r\n    LEFT JOIN pack_detail\r\n      ON pack_detail.PACK_ID = lot_attribute.PACK_ID\r\n           AND pack_detail.PACK_LEVEL = 1\r\n   LEFT JOIN uom\r\n     ON uom.UOM_ID = pack_detail.UOM_ID\r\nwhere 1=1 {0} -- where\r\n GROUP BY inv_lot_loc_lpn_case.LOT,inv_lot_loc_lpn_case.LOC,inv_lot_loc_lpn_case.LPN_ID,inv_lot_loc_lpn_case.OWNER_ID,inv_lot_loc_lpn_case.SKU_OWNER_ID,inv_lot_loc_lpn_case.SKU_ID,inv_lot_loc_lpn_case.KEY_LOT,pack_detail.UOM_ID,uom.UOM_NAME\r\n{1} -- orderby\r\n{2} -- limit\r\n";


        public static string vinvLotLocLpnSqlGroupSearchCount = @"SELECT count(*) FROM 
(
SELECT
  inv_lot_loc_lpn_case.OWNER_ID AS OWNER_ID,
  owner.OWNER_NAME              AS OWNER_NAME,
  inv_lot_loc_lpn_case.SKU_ID   AS SKU_ID,
  sku.SKU_NAME                  AS SKU_NAME,
  sku.SKU_NAME2                 AS SKU_NAME2,
  inv_lot_loc_lpn_case.LOT      AS LOT,
  inv_lot_loc_lpn_case.KEY_LOT  AS KEY_LOT,
  inv_lot_loc_lpn_case.LOC      AS LOC,
  inv_lot_loc_lpn_case.LPN_ID   AS LPN_ID,
  SUM(inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY - inv_lot_loc_lpn_case.PICKED_QTY - inv_lot_loc_lpn_case.PUTAWAY_QTY - inv_lot_loc_lpn_case.HOLD_QTY - inv_lot_loc_lpn_case.TAKEUP_QTY) AS AVAILABLE_QTY,
  SUM(inv_lot_loc_lpn_case.INV_QTY) AS INV_QTY,
  SUM(inv_lot_loc_lpn_case.ALLOCATED_QTY) AS ALLOCATED_QTY,
  SUM(inv_lot_loc_lpn_case.PICKED_QTY) AS PICKED_QTY,
  SUM(inv_lot_loc_lpn_case.PUTAWAY_QTY) AS PUTAWAY_QTY,
  SUM(inv_lot_loc_lpn_case.HOLD_QTY) AS HOLD_QTY,
  lot_attribute.RECEIPT_ID      AS RECEIPT_ID,
  lot_attribute.RECEIPT_LINE_ID AS RECEIPT_LINE_ID,
  lot_attribute.SKU_PROPERTY    AS SKU_PROPERTY,
  lot_attribute.EXTERNAL_LOT    AS EXTERNAL_LOT,
  lot_attribute.PRODUCE_DATE    AS PRODUCE_DATE,
  lot_attribute.EXPIRE_DATE     AS EXPIRE_DATE,
  lot_attribute.LOT_ATTR01      AS LOT_ATTR01,
  lot_attribute.LOT_ATTR02      AS LOT_ATTR02,
  lot_attribute.LOT_ATTR03      AS LOT_ATTR03,
  lot_attribute.LOT_ATTR04      AS LOT_ATTR04,
  lot_attribute.LOT_ATTR05      AS LOT_ATTR05,
  lot_attribute.LOT_ATTR06      AS LOT_ATTR06,
  lot_attribute.LOT_ATTR07      AS LOT_ATTR07,
  lot_attribute.LOT_ATTR08      AS LOT_ATTR08,
  lot_attribute.LOT_ATTR09      AS LOT_ATTR09,
  lot_attribute.LOT_ATTR10      AS LOT_ATTR10,
  lot_attribute.LOT_ATTR11      AS LOT_ATTR11,
  lot_attribute.LOT_ATTR12      AS LOT_ATTR12,
  lot_attribute.LOT_ATTR13      AS LOT_ATTR13,
  lot_attribute.LOT_ATTR14      AS LOT_ATTR14,
  lot_attribute.LOT_ATTR15      AS LOT_ATTR15,
  lot_attribute.LOT_ATTR16      AS LOT_ATTR16,
  lot_attribute.LOT_ATTR17      AS LOT_ATTR17,
  lot_attribute.LOT_ATTR18      AS LOT_ATTR18,
  lot_attribute.LOT_ATTR19      AS LOT_ATTR19,
  lot_attribute.LOT_ATTR20      AS LOT_ATTR20,
  lot_attribute.LOT_ATTR21      AS LOT_ATTR21,
  lot_attribute.LOT_ATTR22      AS LOT_ATTR22,
  lot_attribute.LOT_ATTR23      AS LOT_ATTR23,
  lot_attribute.LOT_ATTR24      AS LOT_ATTR24,
  lot_attribute.LOT_ATTR25      AS LOT_ATTR25,
  lot_attribute.LOT_ATTR26      AS LOT_ATTR26,
  lot_attribute.LOT_ATTR27      AS LOT_ATTR27,
  lot_attribute.LOT_ATTR28      AS LOT_ATTR28,
  lot_attribute.LOT_ATTR29      AS LOT_ATTR29,
  lot_attribute.LOT_ATTR30      AS LOT_ATTR30,
  lot_attribute.FACTORY_CODE    AS FACTORY_CODE,
  lot_attribute.STORAGE_LOCATION AS STORAGE_LOCATION,
  lot_attribute.RECEIPT_DATE    AS RECEIPT_DATE,
  lot_attribute.LOT_SOURCE      AS LOT_SOURCE,
  lot_attribute.VENDOR_ID       AS VENDOR_ID,
  vendor.VENDOR_NAME            AS VENDOR_NAME,
  sku.SKU_CLASS_ID              AS SKU_CLASS_ID,
  MAX(CAST(IFNULL(sku_rule.SHELF_LIFE_DAYS,0) AS DECIMAL(9,0))) AS SHELF_LIFE_DAYS,
  MAX(CAST(IFNULL(sku_rule.INV_WARNING_DAYS,0) AS DECIMAL(9,0))) AS INV_WARNING_DAYS,
  MAX(CAST((CASE WHEN ISNULL(lot_attribute.RECEIPT_DATE) THEN 0 ELSE TIMESTAMPDIFF(DAY,lot_attribute.RECEIPT_DATE,NOW()) END) AS DECIMAL(9,0))) AS INV_DAYS,
  MAX(CAST((CASE WHEN (ISNULL(lot_attribute.EXPIRE_DATE) AND
      ISNULL(lot_attribute.PRODUCE_DATE)) THEN NULL ELSE (CASE WHEN (ISNULL(lot_attribute.EXPIRE_DATE) = 0) THEN (TIMESTAMPDIFF(DAY, DATE_FORMAT(NOW(), '%Y-%m-%d'), DATE_FORMAT(lot_attribute.EXPIRE_DATE, '%Y-%m-%d'))) WHEN (ISNULL(lot_attribute.PRODUCE_DATE) = 0) THEN (TIMESTAMPDIFF(DAY, DATE_FORMAT(NOW(), '%Y-%m-%d'), (DATE_FORMAT(lot_attribute.PRODUCE_DATE, '%Y-%m-%d') + INTERVAL IFNULL(sku_rule.SHELF_LIFE_DAYS, 0) DAY))) ELSE NULL END) END) AS decimal(9, 0))) AS EXPIRE_DAYS,
  sku_barcode.B_UDF1            AS B_UDF1,
  location.ZONE_ID              AS ZONE_ID,
  pack_detail.UOM_ID            AS UOM_ID,
  uom.UOM_NAME                  AS UOM_NAME,
  lot_attribute.FIRST_RECEIPT_DATE    AS FIRST_RECEIPT_DATE,
  location.LOC_GROUP              AS LOC_GROUP
FROM inv_lot_loc_lpn_case
           JOIN lot_attribute
             ON lot_attribute.LOT = inv_lot_loc_lpn_case.LOT
          JOIN sku
            ON sku.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID
                 AND sku.SKU_ID = inv_lot_loc_lpn_case.SKU_ID
         JOIN sku_rule
           ON sku_rule.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID
                AND sku_rule.SKU_ID = inv_lot_loc_lpn_case.SKU_ID
        JOIN location
          ON location.LOC = inv_lot_loc_lpn_case.LOC
       LEFT JOIN sku_barcode
         ON sku.OWNER_ID = sku_barcode.OWNER_ID
              AND sku.SKU_ID = sku_barcode.SKU_ID
      JOIN owner
        ON owner.OWNER_ID = inv_lot_loc_lpn_case.OWNER_ID
     LEFT JOIN vendor
       ON vendor.VENDOR_ID = lot_attribute.VENDOR_ID
    LEFT JOIN pack_detail
      ON pack_detail.PACK_ID = lot_attribute.PACK_ID
           AND pack_detail.PACK_LEVEL = 1
   LEFT JOIN uom
     ON uom.UOM_ID = pack_detail.UOM_ID
where 1=1 {0}
 GROUP BY inv_lot_loc_lpn_case.LOT,inv_lot_loc_lpn_case.LOC,inv_lot_loc_lpn_case.LPN_ID,inv_lot_loc_lpn_case.OWNER_ID,inv_lot_loc_lpn_case.SKU_OWNER_ID,inv_lot_loc_lpn_case.SKU_ID,inv_lot_loc_lpn_case.KEY_LOT,pack_detail.UOM_ID,uom.UOM_NAME
) TEMP 
WHERE 1=1 
{3} -- where
{1} -- orderby
{2} -- limit
";

        public static string vinvLotLocLpnSqlGroupSearch = @"SELECT uuid() GUID, OWNER_ID,OWNER_NAME,SKU_ID,SKU_NAME,SKU_NAME2,
LOT,KEY_LOT,LOC,LPN_ID,AVAILABLE_QTY,INV_QTY,ALLOCATED_QTY,PICKED_QTY,PUTAWAY_QTY,HOLD_QTY,RECEIPT_ID,RECEIPT_LINE_ID,SKU_PROPERTY,EXTERNAL_LOT,
PRODUCE_DATE,EXPIRE_DATE,LOT_ATTR01,LOT_ATTR02,LOT_ATTR03,LOT_ATTR04,LOT_ATTR05,LOT_ATTR06,LOT_ATTR07,
LOT_ATTR08,LOT_ATTR09,LOT_ATTR10,LOT_ATTR11,LOT_ATTR12,LOT_ATTR13,LOT_ATTR14,LOT_ATTR15,LOT_ATTR16,LOT_ATTR17,LOT_ATTR18,LOT_ATTR19,LOT_ATTR20,LOT_ATTR21,LOT_ATTR22,LOT_ATTR23,LOT_ATTR24,LOT_ATTR25,LOT_ATTR26,LOT_ATTR27,LOT_ATTR28,LOT_ATTR29,LOT_ATTR30,FACTORY_CODE,STORAGE_LOCATION,
RECEIPT_DATE,LOT_SOURCE,VENDOR_ID,VENDOR_NAME,SKU_CLASS_ID,SHELF_LIFE_DAYS,INV_WARNING_DAYS,INV_DAYS,EXPIRE_DAYS,B_UDF1,ZONE_ID,UOM_ID,UOM_NAME,FIRST_RECEIPT_DATE,LOC_GROUP FROM 
(
SELECT
  inv_lot_loc_lpn_case.OWNER_ID AS OWNER_ID,
  owner.OWNER_NAME              AS OWNER_NAME,
  inv_lot_loc_lpn_case.SKU_ID   AS SKU_ID,
  sku.SKU_NAME                  AS SKU_NAME,
  sku.SKU_NAME2                 AS SKU_NAME2,
  inv_lot_loc_lpn_case.LOT      AS LOT,
  inv_lot_loc_lpn_case.KEY_LOT  AS KEY_LOT,
  inv_lot_loc_lpn_case.LOC      AS LOC,
  inv_lot_loc_lpn_case.LPN_ID   AS LPN_ID,
  SUM(inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY - inv_lot_loc_lpn_case.PICKED_QTY - inv_lot_loc_lpn_case.PUTAWAY_QTY - inv_lot_loc_lpn_case.HOLD_QTY - inv_lot_loc_lpn_case.TAKEUP_QTY) AS AVAILABLE_QTY,
  SUM(inv_lot_loc_lpn_case.INV_QTY) AS INV_QTY,
  SUM(inv_lot_loc_lpn_case.ALLOCATED_QTY) AS ALLOCATED_QTY,
  SUM(inv_lot_loc_lpn_case.PICKED_QTY) AS PICKED_QTY,
  SUM(inv_lot_loc_lpn_case.PUTAWAY_QTY) AS PUTAWAY_QTY,
  SUM(inv_lot_loc_lpn_case.HOLD_QTY) AS HOLD_QTY,
  lot_attribute.RECEIPT_ID      AS RECEIPT_ID,
  lot_attribute.RECEIPT_LINE_ID AS RECEIPT_LINE_ID,
  lot_attribute.SKU_PROPERTY    AS SKU_PROPERTY,
  lot_attribute.EXTERNAL_LOT    AS EXTERNAL_LOT,
  lot_attribute.PRODUCE_DATE    AS PRODUCE_DATE,
  lot_attribute.EXPIRE_DATE     AS EXPIRE_DATE,
  lot_attribute.LOT_ATTR01      AS LOT_ATTR01,
  lot_attribute.LOT_ATTR02      AS LOT_ATTR02,
  lot_attribute.LOT_ATTR03      AS LOT_ATTR03,
  lot_attribute.LOT_ATTR04      AS LOT_ATTR04,
  lot_attribute.LOT_ATTR05      AS LOT_ATTR05,
  lot_attribute.LOT_ATTR06      AS LOT_ATTR06,
  lot_attribute.LOT_ATTR07      AS LOT_ATTR07,
  lot_attribute.LOT_ATTR08      AS LOT_ATTR08,
  lot_attribute.LOT_ATTR09      AS LOT_ATTR09,
  lot_attribute.LOT_ATTR10      AS LOT_ATTR10,
  lot_attribute.LOT_ATTR11      AS LOT_ATTR11,
  lot_attribute.LOT_ATTR12      AS LOT_ATTR12,
  lot_attribute.LOT_ATTR13      AS LOT_ATTR13,
  lot_attribute.LOT_ATTR14      AS LOT_ATTR14,
  lot_attribute.LOT_ATTR15      AS LOT_ATTR15,
  lot_attribute.LOT_ATTR16      AS LOT_ATTR16,
  lot_attribute.LOT_ATTR17      AS LOT_ATTR17,
  lot_attribute.LOT_ATTR18      AS LOT_ATTR18,
  lot_attribute.LOT_ATTR19      AS LOT_ATTR19,
  lot_attribute.LOT_ATTR20      AS LOT_ATTR20,
  lot_attribute.LOT_ATTR21      AS LOT_ATTR21,
  lot_attribute.LOT_ATTR22      AS LOT_ATTR22,
  lot_attribute.LOT_ATTR23      AS LOT_ATTR23,
  lot_attribute.LOT_ATTR24      AS LOT_ATTR24,
  lot_attribute.LOT_ATTR25      AS LOT_ATTR25,
  lot_attribute.LOT_ATTR26      AS LOT_ATTR26,
  lot_attribute.LOT_ATTR27      AS LOT_ATTR27,
  lot_attribute.LOT_ATTR28      AS LOT_ATTR28,
  lot_attribute.LOT_ATTR29      AS LOT_ATTR29,
  lot_attribute.LOT_ATTR30      AS LOT_ATTR30,
  lot_attribute.FACTORY_CODE    AS FACTORY_CODE,
  lot_attribute.STORAGE_LOCATION AS STORAGE_LOCATION,
  lot_attribute.RECEIPT_DATE    AS RECEIPT_DATE,
  lot_attribute.LOT_SOURCE      AS LOT_SOURCE,
  lot_attribute.VENDOR_ID       AS VENDOR_ID,
  vendor.VENDOR_NAME            AS VENDOR_NAME,
  sku.SKU_CLASS_ID              AS SKU_CLASS_ID,
  MAX(CAST(IFNULL(sku_rule.SHELF_LIFE_DAYS,0) AS DECIMAL(9,0))) AS SHELF_LIFE_DAYS,
  MAX(CAST(IFNULL(sku_rule.INV_WARNING_DAYS,0) AS DECIMAL(9,0))) AS INV_WARNING_DAYS,
  MAX(CAST((CASE WHEN ISNULL(lot_attribute.RECEIPT_DATE) THEN 0 ELSE TIMESTAMPDIFF(DAY,lot_attribute.RECEIPT_DATE,NOW()) END) AS DECIMAL(9,0))) AS INV_DAYS,
  MAX(CAST((CASE WHEN (ISNULL(lot_attribute.EXPIRE_DATE) AND
      ISNULL(lot_attribute.PRODUCE_DATE)) THEN NULL ELSE (CASE WHEN (ISNULL(lot_attribute.EXPIRE_DATE) = 0) THEN (TIMESTAMPDIFF(DAY, DATE_FORMAT(NOW(), '%Y-%m-%d'), DATE_FORMAT(lot_attribute.EXPIRE_DATE, '%Y-%m-%d'))) WHEN (ISNULL(lot_attribute.PRODUCE_DATE) = 0) THEN (TIMESTAMPDIFF(DAY, DATE_FORMAT(NOW(), '%Y-%m-%d'), (DATE_FORMAT(lot_attribute.PRODUCE_DATE, '%Y-%m-%d') + INTERVAL IFNULL(sku_rule.SHELF_LIFE_DAYS, 0) DAY))) ELSE NULL END) END) AS decimal(9, 0))) AS EXPIRE_DAYS,
  sku_barcode.B_UDF1            AS B_UDF1,
  location.ZONE_ID              AS ZONE_ID,
  pack_detail.UOM_ID            AS UOM_ID,
  uom.UOM_NAME                  AS UOM_NAME,
  lot_attribute.FIRST_RECEIPT_DATE    AS FIRST_RECEIPT_DATE,
  location.LOC_GROUP              AS LOC_GROUP
FROM inv_lot_loc_lpn_case
           JOIN lot_attribute
             ON lot_attribute.LOT = inv_lot_loc_lpn_case.LOT
          JOIN sku
            ON sku.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID
                 AND sku.SKU_ID = inv_lot_loc_lpn_case.SKU_ID
         JOIN sku_rule
           ON sku_rule.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID
                AND sku_rule.SKU_ID = inv_lot_loc_lpn_case.SKU_ID
        JOIN location
          ON location.LOC = inv_lot_loc_lpn_case.LOC
       LEFT JOIN sku_barcode
         ON sku.OWNER_ID = sku_barcode.OWNER_ID
              AND sku.SKU_ID = sku_barcode.SKU_ID
      JOIN owner
        ON owner.OWNER_ID = inv_lot_loc_lpn_case.OWNER_ID
     LEFT JOIN vendor
       ON vendor.VENDOR_ID = lot_attribute.VENDOR_ID
    LEFT JOIN pack_detail
      ON pack_detail.PACK_ID = lot_attribute.PACK_ID
           AND pack_detail.PACK_LEVEL = 1
   LEFT JOIN uom
     ON uom.UOM_ID = pack_detail.UOM_ID
where 1=1 {0}
 GROUP BY inv_lot_loc_lpn_case.LOT,inv_lot_loc_lpn_case.LOC,inv_lot_loc_lpn_case.LPN_ID,inv_lot_loc_lpn_case.OWNER_ID,inv_lot_loc_lpn_case.SKU_OWNER_ID,inv_lot_loc_lpn_case.SKU_ID,inv_lot_loc_lpn_case.KEY_LOT,pack_detail.UOM_ID,uom.UOM_NAME
) TEMP 
WHERE 1=1 
{3} -- where
{1} -- orderby
{2} -- limit
";

        #endregion

        #region 统计查询
        public static string review_StatisticSql = "SELECT W.WAVE_ID,W.OWNER_ID,W.WAVE_OPERATION_MODE,W.CREATED_DATE,W.IS_PRINT_ORDERDETAIL,W.IS_PRINT_WAYBILL,            \r\n                                                CASE W.IS_PRINT_ORDERDETAIL WHEN 'Y' THEN COUNT(SO.SHIPPING_ORDER_ID)ELSE 0 END AS ORDER_COUNT,\r\n                                                SUM(IFNULL(SPR.PRINT_ORDER_COUNT, 0)) AS PRINT_ORDER_COUNT,\r\n                                                CASE W.IS_PRINT_WAYBILL WHEN 'Y' THEN COUNT(SO.WAYBILL_NO) ELSE 0 END AS WAYBILL_COUNT,\r\n                                                SUM(IFNULL(SPR.PRINT_WAYBILL_COUNT, 0)) AS PRINT_WAYBILL_COUNT\r\n                                                FROM WAVE_DETAIL WD\r\n                                                LEFT JOIN WAVE W ON W.WAVE_ID = WD.WAVE_ID\r\n                                                LEFT JOIN SHIPPING_ORDER SO ON SO.SHIPPING_ORDER_ID = WD.SHIPPING_ORDER_ID\r\n                                                LEFT JOIN SHIPPING_PRINT_RECORD SPR ON SPR.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID\r\n                                                WHERE(W.IS_PRINT_ORDERDETAIL = 'Y' OR W.IS_PRINT_WAYBILL = 'Y')\r\n                                                GROUP BY W.WAVE_ID, W.OWNER_ID, W.WAVE_OPERATION_MODE, W.CREATED_DATE, W.ORDER_COUNT,W.WAVE_STATUS_SC,W.IS_PRINT_ORDERDETAIL,W.IS_PRINT_WAYBILL ";

        public static string WavelabelPrint = @"SELECT wd.SHIPPING_ORDER_ID,so.ORDER_DATE,spd.SKU_ID,spd.LOC, spd.SKU_NAME, '1' AS PICK_QTY,'箱' AS PICK_CASE
, FLOOR(SUM(spd.ALLOCATED_QTY+spd.PICKED_QTY+spd.SHIPPED_QTY)/(CASE WHEN PD.PACK_QTY=0 THEN 1 ELSE PD.PACK_QTY END)) AS CASE_QTY
, SUM(spd.ALLOCATED_QTY+spd.PICKED_QTY+spd.SHIPPED_QTY) AS ORDER_QTY, PD.PACK_QTY, stp.CUSTOMER_ID, stp.CUSTOMER_NAME
, su.SO_UDF5, su.SO_UDF1,st.ROUTE,st.TRAILER_NUMBER,sb.B_UDF1
FROM  wave_detail wd 
LEFT JOIN shipping_order so ON so.SHIPPING_ORDER_ID=wd.SHIPPING_ORDER_ID 
LEFT JOIN shipping_pick_detail spd ON spd.SHIPPING_ORDER_ID= so.SHIPPING_ORDER_ID  
LEFT JOIN shipping_trade_partner stp ON stp.SHIPPING_ORDER_ID= so.SHIPPING_ORDER_ID
LEFT JOIN shipping_udf su ON su.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID
LEFT JOIN shipping_transport st ON st.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID
LEFT JOIN sku sku ON sku.OWNER_ID=spd.OWNER_ID AND sku.SKU_ID=spd.SKU_ID
LEFT JOIN sku_barcode sb ON sb.OWNER_ID=spd.OWNER_ID AND sb.SKU_ID=spd.SKU_ID
LEFT JOIN pack_detail PD ON PD.PACK_ID= sku.PACK_ID AND PD.PACK_LEVEL='3'
WHERE so.ORDER_STATUS_SC>10 AND so.ORDER_STATUS_SC NOT IN (150,160) AND wd.WAVE_ID='{0}' AND spd.LOC IN ('{1}')
GROUP BY wd.SHIPPING_ORDER_ID,so.ORDER_DATE, spd.SKU_ID,spd.LOC, spd.SKU_NAME, stp.CUSTOMER_ID, stp.CUSTOMER_NAME, su.SO_UDF5, su.SO_UDF1,st.ROUTE,st.TRAILER_NUMBER,sb.B_UDF1,PD.PACK_QTY
ORDER BY wd.SHIPPING_ORDER_ID";
        #endregion

        #region 减少List调用数据库

        public static String std_order = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID
                                        ,INV_LOT_LOC_LPN_CASE.SKU_ID
                                        ,SKU.SKU_NAME
                                        ,SUM((((((INV_LOT_LOC_LPN_CASE.INV_QTY- INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY) - INV_LOT_LOC_LPN_CASE.PICKED_QTY) - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY) - INV_LOT_LOC_LPN_CASE.HOLD_QTY) - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)) AS AVAILABLE_QTY
                                        ,SKU.PACK_ID
                                        ,'100' AS PRIPRITY
                                        ,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID
                                        ,PD.PACK_QTY
                                        FROM INV_LOT_LOC_LPN_CASE  INV_LOT_LOC_LPN_CASE
                                        LEFT JOIN V_SKU_LIST SKU ON SKU.OWNER_ID=INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID
                                        LEFT JOIN SKU_RULE SKU_RULE ON SKU_RULE.OWNER_ID=SKU.OWNER_ID AND SKU_RULE.SKU_ID=SKU.SKU_ID
                                        LEFT JOIN SKU_UDF SKU_UDF ON SKU_UDF.OWNER_ID=SKU.OWNER_ID AND SKU_UDF.SKU_ID=SKU.SKU_ID
                                        LEFT JOIN LOCATION LOCATION ON LOCATION.LOC= INV_LOT_LOC_LPN_CASE.LOC
                                        LEFT JOIN AREA_DETAIL AREA_DETAIL ON AREA_DETAIL.ZONE_ID= LOCATION.ZONE_ID
                                        INNER JOIN LOT_ATTRIBUTE LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                        LEFT JOIN PACK_DETAIL PD ON PD.PACK_ID= SKU.PACK_ID AND PD.PACK_LEVEL='3'
                                        WHERE INV_LOT_LOC_LPN_CASE.INV_QTY > 0 {0}
                                        GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID, INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.PACK_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID
                                        ORDER BY INV_LOT_LOC_LPN_CASE.OWNER_ID, INV_LOT_LOC_LPN_CASE.SKU_ID";


        public static String std_no_group = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID
                                              ,INV_LOT_LOC_LPN_CASE.SKU_ID
                                              ,SKU.SKU_NAME
                                              ,INV_LOT_LOC_LPN_CASE.INV_QTY
                                              ,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY
                                              ,INV_LOT_LOC_LPN_CASE.PICKED_QTY
                                              ,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY
                                              ,INV_LOT_LOC_LPN_CASE.HOLD_QTY
                                              ,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY
                                              ,SKU.PACK_ID
                                              ,'100' AS PRIPRITY
                                              ,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID
                                              ,PD.PACK_QTY
                                              FROM INV_LOT_LOC_LPN_CASE  INV_LOT_LOC_LPN_CASE
                                              LEFT JOIN V_SKU_LIST SKU ON SKU.OWNER_ID=INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID
                                              LEFT JOIN SKU_RULE SKU_RULE ON SKU_RULE.OWNER_ID=SKU.OWNER_ID AND SKU_RULE.SKU_ID=SKU.SKU_ID
                                              LEFT JOIN SKU_UDF SKU_UDF ON SKU_UDF.OWNER_ID=SKU.OWNER_ID AND SKU_UDF.SKU_ID=SKU.SKU_ID
                                              LEFT JOIN LOCATION LOCATION ON LOCATION.LOC= INV_LOT_LOC_LPN_CASE.LOC
                                              LEFT JOIN AREA_DETAIL AREA_DETAIL ON AREA_DETAIL.ZONE_ID= LOCATION.ZONE_ID
                                              INNER JOIN LOT_ATTRIBUTE LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                              LEFT JOIN PACK_DETAIL PD ON PD.PACK_ID= SKU.PACK_ID AND PD.PACK_LEVEL='3'
                                              WHERE INV_LOT_LOC_LPN_CASE.INV_QTY > 0 {0} ";


        public static string geterpInv = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID, INV_LOT_LOC_LPN_CASE.LOT,
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,REPLENISHMENT.ORIGINAL_LOT,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID = '{1}'  
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC,REPLENISHMENT.ORIGINAL_LOT
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
                                                        AND A.ORIGINAL_LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID='{1}' {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.LOT,SKU.SKU_NAME {3} {4} ";

        public static String getRepInvLot = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID, 
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            ,LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05
                                            ,LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10
                                            ,LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15
                                            ,LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22
                                            ,LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION
                                            ,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID = '{1}'  
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID='{1}' {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,SKU.SKU_NAME
                                            ,LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05
                                            ,LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10
                                            ,LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15
                                            ,LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22
                                            ,LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION
                                            ,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE {3} {4} ";


        private static String geterpInvNew = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,'' AS LOT,
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,REPLENISHMENT.ORIGINAL_LOT,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('#REP_STATUS#') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID = '{1}'  
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC,REPLENISHMENT.ORIGINAL_LOT
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
                                                        AND A.ORIGINAL_LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_UDF ON SKU_UDF.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID     AND SKU_UDF.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID='{1}' {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.LOT,SKU.SKU_NAME {3} {4} ";


        private static String geterpInvMutilpleSkuNew = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,'' AS LOT,
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,REPLENISHMENT.ORIGINAL_LOT,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('#REP_STATUS#') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID IN ('{1}') 
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC,REPLENISHMENT.ORIGINAL_LOT
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
                                                        AND A.ORIGINAL_LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_UDF ON SKU_UDF.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID     AND SKU_UDF.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{1}') {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.LOT,SKU.SKU_NAME {3} {4} ";

        private static String geterpInvWithLpn = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID, INV_LOT_LOC_LPN_CASE.LOT,
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC, REPLENISHMENT.FROM_LPN_ID,REPLENISHMENT.ORIGINAL_LOT,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('#REP_STATUS#') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID = '{1}'  
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC, REPLENISHMENT.FROM_LPN_ID,REPLENISHMENT.ORIGINAL_LOT
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC AND A.FROM_LPN_ID =INV_LOT_LOC_LPN_CASE.LPN_ID 
                                                        AND A.ORIGINAL_LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_UDF ON SKU_UDF.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID     AND SKU_UDF.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID='{1}' {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.LOT,SKU.SKU_NAME {3} {4} ";

        private static String getRepInvLotNew = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID, 
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            ,LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05
                                            ,LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10
                                            ,LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15
                                            ,LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22
                                            ,LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION
                                            ,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('#REP_STATUS#') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID = '{1}'  
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_UDF ON SKU_UDF.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID     AND SKU_UDF.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID='{1}' {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,SKU.SKU_NAME
                                            ,LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05
                                            ,LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10
                                            ,LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15
                                            ,LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22
                                            ,LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION
                                            ,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE {3} {4} ";


        private static String getRepInvLotMutilpleSkuNew = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID, 
                                            SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY,
                                            SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
                                            ,LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05
                                            ,LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10
                                            ,LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15
                                            ,LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22
                                            ,LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION
                                            ,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE
                                            FROM INV_LOT_LOC_LPN_CASE
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN 
                                                (
                                                SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
                                                FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('#REP_STATUS#') 
                                                AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID IN ('{1}') 
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC
                                                )  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_UDF ON SKU_UDF.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID     AND SKU_UDF.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{1}') {2} 
                                            GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,SKU.SKU_NAME
                                            ,LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05
                                            ,LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10
                                            ,LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15
                                            ,LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22
                                            ,LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION
                                            ,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE {3} {4} ";


        private static String getRepInvTrackingFields = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,
SKU.SKU_NAME, SUM(INV_LOT_LOC_LPN_CASE.INV_QTY) AS INV_QTY #INV_FIELD# #LOT_ATTR_FIELD#,
SUM((INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0))) AS AVAILABLE_QTY 
FROM INV_LOT_LOC_LPN_CASE
LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
LEFT JOIN 
(
SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, REPLENISHMENT.FROM_LOC,SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY 
FROM  REPLENISHMENT REPLENISHMENT 
WHERE REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('#REP_STATUS#') 
AND REPLENISHMENT.OWNER_ID = '{0}' AND REPLENISHMENT.SKU_ID IN ('{1}') 
GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID,REPLENISHMENT.FROM_LOC
)  A ON A.OWNER_ID=INV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=INV_LOT_LOC_LPN_CASE.SKU_ID AND A.FROM_LOC=INV_LOT_LOC_LPN_CASE.LOC
LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
LEFT JOIN SKU_UDF ON SKU_UDF.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_UDF.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-IFNULL(A.REP_TASK_QTY,0)) > 0
AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{1}') {2} 
GROUP BY INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC
#INV_FIELD# #LOT_ATTR_FIELD#,SKU.SKU_NAME {3} {4} ";


        public static string SkuReplenishment = @"SELECT 
                                         VINV_LOT_LOC_LPN_CASE.OWNER_ID
                                        ,VINV_LOT_LOC_LPN_CASE.SKU_OWNER_ID
                                        ,VINV_LOT_LOC_LPN_CASE.SKU_ID ,SKU_REPLENISHMENT.LINE_ID
                                        ,SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)) AS TO_AVAILABLE_QTY
                                        ,SKU_REPLENISHMENT.LOC_MIN_QTY
                                        ,SKU_REPLENISHMENT.LOC_MAX_QTY
                                        ,IFNULL(A.REP_TASK_QTY,0) AS REP_TASK_QTY
                                        ,CASE WHEN (SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+ IFNULL(A.REP_TASK_QTY,0))<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN  SKU_REPLENISHMENT.LOC_MAX_QTY-(SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+IFNULL(A.REP_TASK_QTY,0)) ELSE 0 END AS REP_QTY
                                        FROM VINV_LOT_LOC_LPN_CASE  VINV_LOT_LOC_LPN_CASE
                                        LEFT JOIN LOCATION LOCATION ON LOCATION.LOC=VINV_LOT_LOC_LPN_CASE.LOC
                                        LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                        LEFT JOIN ( SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY FROM  REPLENISHMENT REPLENISHMENT 
                                                     WHERE  REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                     {0} 
                                                     GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID
                                                     ) 
                                                       A ON A.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                        LEFT JOIN SKU_REPLENISHMENT SKU_REPLENISHMENT ON SKU_REPLENISHMENT.OWNER_ID=VINV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_REPLENISHMENT.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                        WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y' 
                                         {1}
                                        GROUP BY  VINV_LOT_LOC_LPN_CASE.OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_ID,  SKU_REPLENISHMENT.LOC_MIN_QTY ,SKU_REPLENISHMENT.LOC_MAX_QTY,SKU_REPLENISHMENT.LINE_ID,A.REP_TASK_QTY";





        public static string ReplenismentQty = @" SELECT REPLENISHMENT.OWNER_ID,SKU_REPLENISHMENT.OWNER_ID AS SKU_OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID
                                             ,IFNULL(SUM(REPLENISHMENT.REP_TASK_QTY),0) AS REP_TASK_QTY 
                                             ,CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN  SKU_REPLENISHMENT.LOC_MAX_QTY-(SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))) ELSE 0 END AS REP_QTY
                                             FROM SKU_REPLENISHMENT SKU_REPLENISHMENT
                                             LEFT JOIN REPLENISHMENT REPLENISHMENT ON REPLENISHMENT.SKU_OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND REPLENISHMENT.SKU_ID=SKU_REPLENISHMENT.SKU_ID AND REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30')
                                             WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y'
                                             {1}
                                             GROUP BY REPLENISHMENT.OWNER_ID,SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID,SKU_REPLENISHMENT.LOC_MIN_QTY,SKU_REPLENISHMENT.LOC_MAX_QTY";



        public static string SkuReplenishmentOrder = @" SELECT 
                                                VINV_LOT_LOC_LPN_CASE.OWNER_ID
                                                ,VINV_LOT_LOC_LPN_CASE.SKU_ID ,SKU_REPLENISHMENT.LINE_ID
                                                ,SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)) AS TO_AVAILABLE_QTY
                                                ,SKU_REPLENISHMENT.LOC_MIN_QTY
                                                ,SKU_REPLENISHMENT.LOC_MAX_QTY
                                                ,IFNULL(A.REP_TASK_QTY,0) AS REP_TASK_QTY
                                                ,CASE WHEN (SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+ IFNULL(A.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN {3} ELSE 0 END AS REP_QTY
                                                FROM VINV_LOT_LOC_LPN_CASE  VINV_LOT_LOC_LPN_CASE
                                                LEFT JOIN LOCATION LOCATION ON LOCATION.LOC=VINV_LOT_LOC_LPN_CASE.LOC
                                                LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                                LEFT JOIN ( SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE  REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                 {0} 
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID
                                                 )  A ON A.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                 LEFT JOIN (
                                                  SELECT SUM((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY)) AS O_QTY, 
                                                  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID 
                                                 FROM SHIPPING_ORDER SHIPPING_ORDER
                                                 LEFT JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY))>0 
                                                 {2}
                                                 GROUP BY  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID
                                                 ) B ON B.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND B.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                LEFT JOIN SKU_REPLENISHMENT SKU_REPLENISHMENT ON SKU_REPLENISHMENT.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND SKU_REPLENISHMENT.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y' 
                                                {1}
                                                GROUP BY  VINV_LOT_LOC_LPN_CASE.OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_ID,  SKU_REPLENISHMENT.LOC_MIN_QTY ,SKU_REPLENISHMENT.LOC_MAX_QTY,SKU_REPLENISHMENT.LINE_ID,A.REP_TASK_QTY ";


        public static string ReplenishMentQtyOrder = @" SELECT SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID
                                                ,IFNULL(SUM(REPLENISHMENT.REP_TASK_QTY),0) AS REP_TASK_QTY 
                                                ,CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN {3} ELSE 0 END AS REP_QTY
                                                FROM SKU_REPLENISHMENT SKU_REPLENISHMENT
                                                LEFT JOIN REPLENISHMENT REPLENISHMENT  ON REPLENISHMENT.OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND REPLENISHMENT.SKU_ID=SKU_REPLENISHMENT.SKU_ID AND REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30')
                                                LEFT JOIN (
                                                  SELECT SUM(((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY)))- IFNULL(C.AVAILABLE_QTY,0) AS O_QTY, 
                                                  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID 
                                                 FROM SHIPPING_ORDER SHIPPING_ORDER
                                                 LEFT JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN ( SELECT VINV.OWNER_ID, VINV.SKU_ID, SUM(VINV.AVAILABLE_QTY) AS AVAILABLE_QTY FROM VINV_LOT_LOC_LPN_CASE VINV WHERE {4} GROUP BY VINV.OWNER_ID,VINV.SKU_ID
                                                 ) C ON C.OWNER_ID=SHIPPING_ORDER_DETAIL.OWNER_ID AND C.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY))>0 
                                                 {2}
                                                 GROUP BY  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID,C.AVAILABLE_QTY
                                                ) B ON B.OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND B.SKU_ID=SKU_REPLENISHMENT.SKU_ID
                                                WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y'
                                                {1}
                                                GROUP BY SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID,SKU_REPLENISHMENT.LOC_MIN_QTY,SKU_REPLENISHMENT.LOC_MAX_QTY,B.O_QTY";

        public static string SkuReplenishmentNew = @"SELECT 
                                         VINV_LOT_LOC_LPN_CASE.OWNER_ID
                                        ,VINV_LOT_LOC_LPN_CASE.SKU_OWNER_ID
                                        ,VINV_LOT_LOC_LPN_CASE.SKU_ID ,SKU_REPLENISHMENT.LINE_ID
                                        ,SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)) AS TO_AVAILABLE_QTY
                                        ,SKU_REPLENISHMENT.LOC_MIN_QTY
                                        ,SKU_REPLENISHMENT.LOC_MAX_QTY
                                        ,IFNULL(A.REP_TASK_QTY,0) AS REP_TASK_QTY
                                        ,{3}
                                        ,CASE WHEN (SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+ IFNULL(A.REP_TASK_QTY,0))<= SKU_REPLENISHMENT.LOC_MIN_QTY * #PACK_QTY# THEN  'Y' ELSE 'N' END AS IS_LOW_MIN
                                        FROM VINV_LOT_LOC_LPN_CASE  VINV_LOT_LOC_LPN_CASE
                                        LEFT JOIN LOCATION LOCATION ON LOCATION.LOC=VINV_LOT_LOC_LPN_CASE.LOC
                                        LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                        LEFT JOIN ( SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY FROM  REPLENISHMENT REPLENISHMENT 
                                                     WHERE  REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                     {0} 
                                                     GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID
                                                     ) 
                                                       A ON A.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                        LEFT JOIN SKU_REPLENISHMENT SKU_REPLENISHMENT ON SKU_REPLENISHMENT.OWNER_ID=VINV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_REPLENISHMENT.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                        WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y' 
                                         {1}
                                        GROUP BY  VINV_LOT_LOC_LPN_CASE.OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_ID,  SKU_REPLENISHMENT.LOC_MIN_QTY ,SKU_REPLENISHMENT.LOC_MAX_QTY,SKU_REPLENISHMENT.LINE_ID,A.REP_TASK_QTY";

        public static string ReplenismentQtyNew = @" SELECT REPLENISHMENT.OWNER_ID,SKU_REPLENISHMENT.OWNER_ID AS SKU_OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID
                                             ,IFNULL(SUM(REPLENISHMENT.REP_TASK_QTY),0) AS REP_TASK_QTY 
                                             ,{3}
                                             ,CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0))<= SKU_REPLENISHMENT.LOC_MIN_QTY * #PACK_QTY# THEN  'Y' ELSE 'N' END AS IS_LOW_MIN
                                             FROM SKU_REPLENISHMENT SKU_REPLENISHMENT
                                             LEFT JOIN REPLENISHMENT REPLENISHMENT ON REPLENISHMENT.SKU_OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND REPLENISHMENT.SKU_ID=SKU_REPLENISHMENT.SKU_ID AND REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30')
                                             WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y'
                                             {1}
                                             GROUP BY REPLENISHMENT.OWNER_ID,SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID,SKU_REPLENISHMENT.LOC_MIN_QTY,SKU_REPLENISHMENT.LOC_MAX_QTY";

        public static string SkuReplenishmentOrderNew = @" SELECT 
                                                VINV_LOT_LOC_LPN_CASE.OWNER_ID
                                                ,VINV_LOT_LOC_LPN_CASE.SKU_ID ,SKU_REPLENISHMENT.LINE_ID
                                                ,SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)) AS TO_AVAILABLE_QTY
                                                ,SKU_REPLENISHMENT.LOC_MIN_QTY
                                                ,SKU_REPLENISHMENT.LOC_MAX_QTY
                                                ,IFNULL(A.REP_TASK_QTY,0) AS REP_TASK_QTY
                                                ,CASE WHEN (SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+ IFNULL(A.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY * #PACK_QTY# THEN {3} ELSE 0 END AS REP_QTY
                                                ,CASE WHEN (SUM(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY)+ IFNULL(A.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY * #PACK_QTY# THEN 'Y' ELSE 'N' END AS IS_LOW_MIN
                                                FROM VINV_LOT_LOC_LPN_CASE  VINV_LOT_LOC_LPN_CASE
                                                LEFT JOIN LOCATION LOCATION ON LOCATION.LOC=VINV_LOT_LOC_LPN_CASE.LOC
                                                LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                                LEFT JOIN ( SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE  REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                 {0} 
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID
                                                 )  A ON A.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                 LEFT JOIN (
                                                  SELECT SUM((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY)) AS O_QTY, 
                                                  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID 
                                                 FROM SHIPPING_ORDER SHIPPING_ORDER
                                                 LEFT JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY))>0 
                                                 {2}
                                                 GROUP BY  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID
                                                 ) B ON B.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND B.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                LEFT JOIN SKU_REPLENISHMENT SKU_REPLENISHMENT ON SKU_REPLENISHMENT.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND SKU_REPLENISHMENT.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y' 
                                                {1}
                                                GROUP BY  VINV_LOT_LOC_LPN_CASE.OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_ID,  SKU_REPLENISHMENT.LOC_MIN_QTY ,SKU_REPLENISHMENT.LOC_MAX_QTY,SKU_REPLENISHMENT.LINE_ID,A.REP_TASK_QTY ";


        public static string ReplenishMentQtyOrderNew = @" SELECT SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID
                                                ,IFNULL(SUM(REPLENISHMENT.REP_TASK_QTY),0) AS REP_TASK_QTY 
                                                ,CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY * #PACK_QTY# THEN {3} ELSE 0 END AS REP_QTY
                                                ,CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY * #PACK_QTY# THEN  'Y' ELSE 'N' END AS IS_LOW_MIN
                                                FROM SKU_REPLENISHMENT SKU_REPLENISHMENT
                                                LEFT JOIN REPLENISHMENT REPLENISHMENT  ON REPLENISHMENT.OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND REPLENISHMENT.SKU_ID=SKU_REPLENISHMENT.SKU_ID AND REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30')
                                                LEFT JOIN (
                                                  SELECT SUM(((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY)))- IFNULL(C.AVAILABLE_QTY,0) AS O_QTY, 
                                                  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID 
                                                 FROM SHIPPING_ORDER SHIPPING_ORDER
                                                 LEFT JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN ( SELECT VINV.OWNER_ID, VINV.SKU_ID, SUM(VINV.AVAILABLE_QTY) AS AVAILABLE_QTY FROM VINV_LOT_LOC_LPN_CASE VINV WHERE {4} GROUP BY VINV.OWNER_ID,VINV.SKU_ID
                                                 ) C ON C.OWNER_ID=SHIPPING_ORDER_DETAIL.OWNER_ID AND C.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY))>0 
                                                 {2}
                                                 GROUP BY  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID,C.AVAILABLE_QTY
                                                ) B ON B.OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND B.SKU_ID=SKU_REPLENISHMENT.SKU_ID
                                                WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y'
                                                {1}
                                                GROUP BY SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID,SKU_REPLENISHMENT.LOC_MIN_QTY,SKU_REPLENISHMENT.LOC_MAX_QTY,B.O_QTY";


        public static string GetinvLocGroup = @" SELECT temp.LOC,temp.OWNER_ID,temp.SKU_ID,temp.AVAILABLE_QTY FROM (
                                        SELECT INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,
                                            SUM(INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY
                                        FROM INV_LOT_LOC_LPN_CASE                                        
                                        JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC                                    
                                        WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' {0}  
                                        GROUP BY   INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID
                                        ) temp                                 
                                        ORDER BY temp.AVAILABLE_QTY ASC";

        public static string SkuRepStockupOrder = @" SELECT 
                                                VINV_LOT_LOC_LPN_CASE.OWNER_ID
                                                ,VINV_LOT_LOC_LPN_CASE.SKU_ID ,SKU_REPLENISHMENT.LINE_ID
                                                ,CASE WHEN SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)- IFNULL(D.STOCKUP_QTY,0))>0 THEN SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)- IFNULL(D.STOCKUP_QTY,0)) ELSE 0 END  AS TO_AVAILABLE_QTY
                                                ,SKU_REPLENISHMENT.LOC_MIN_QTY
                                                ,SKU_REPLENISHMENT.LOC_MAX_QTY
                                                ,IFNULL(A.REP_TASK_QTY,0) AS REP_TASK_QTY
                                                ,CASE WHEN ((CASE WHEN SUM( IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0) - IFNULL(D.STOCKUP_QTY,0))>0 THEN SUM(IFNULL(VINV_LOT_LOC_LPN_CASE.AVAILABLE_QTY,0)- IFNULL(D.STOCKUP_QTY,0)) ELSE 0 END) + IFNULL(A.REP_TASK_QTY,0)-B.O_QTY)<= SKU_REPLENISHMENT.LOC_MIN_QTY 
                                                      THEN {3} ELSE 0 END AS REP_QTY
                                                FROM VINV_LOT_LOC_LPN_CASE  VINV_LOT_LOC_LPN_CASE
                                                LEFT JOIN LOCATION LOCATION ON LOCATION.LOC=VINV_LOT_LOC_LPN_CASE.LOC
                                                LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                                LEFT JOIN ( SELECT REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID, SUM(REPLENISHMENT.REP_TASK_QTY) AS REP_TASK_QTY FROM  REPLENISHMENT REPLENISHMENT 
                                                WHERE  REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') 
                                                 {0} 
                                                GROUP BY REPLENISHMENT.OWNER_ID, REPLENISHMENT.SKU_ID
                                                 )  A ON A.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND A.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                 LEFT JOIN (
                                                  SELECT SUM((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY)) AS O_QTY, 
                                                  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID 
                                                 FROM SHIPPING_ORDER SHIPPING_ORDER
                                                 LEFT JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY))>0 
                                                 {2}
                                                 GROUP BY  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID
                                                 ) B ON B.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND B.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                LEFT JOIN (
                                                SELECT ssd.OWNER_ID, ssd.SKU_ID,ssd.LOC, SUM(ssd.STOCKUP_QTY-sod.ALLOCATED_QTY-sod.PICKED_QTY-sod.REVIEWED_QTY-sod.SHIPPED_QTY) AS STOCKUP_QTY
                                                FROM shipping_stockup_detail ssd
                                                LEFT JOIN shipping_order_detail SOD ON SOD.SHIPPING_ORDER_ID= ssd.SHIPPING_ORDER_ID AND sod.LINE_ID= ssd.ORDER_LINE_ID
                                                WHERE ssd.STOCKUP_STATUS_SC IN ('10','20') {5} 
                                                  AND SOD.SHIPPING_ORDER_ID NOT IN  (SELECT WAVE_DETAIL.SHIPPING_ORDER_ID FROM WAVE_DETAIL WHERE 1=1 {2})
                                                GROUP BY ssd.OWNER_ID, ssd.SKU_ID,ssd.LOC 
                                                ) D ON D.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND D.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID AND D.LOC=VINV_LOT_LOC_LPN_CASE.LOC
                                                LEFT JOIN SKU_REPLENISHMENT SKU_REPLENISHMENT ON SKU_REPLENISHMENT.OWNER_ID=VINV_LOT_LOC_LPN_CASE.OWNER_ID AND SKU_REPLENISHMENT.SKU_ID=VINV_LOT_LOC_LPN_CASE.SKU_ID
                                                WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y' 
                                                {1}
                                                GROUP BY  VINV_LOT_LOC_LPN_CASE.OWNER_ID,VINV_LOT_LOC_LPN_CASE.SKU_ID,  SKU_REPLENISHMENT.LOC_MIN_QTY ,SKU_REPLENISHMENT.LOC_MAX_QTY,SKU_REPLENISHMENT.LINE_ID,A.REP_TASK_QTY,D.STOCKUP_QTY ";


        public static string RepStockupQtyOrder = @" SELECT SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID
                                                ,IFNULL(SUM(REPLENISHMENT.REP_TASK_QTY),0) AS REP_TASK_QTY 
                                                ,CASE WHEN SUM(IFNULL(REPLENISHMENT.REP_TASK_QTY,0)-(B.O_QTY+B.STOCKUP_QTY))<= SKU_REPLENISHMENT.LOC_MIN_QTY THEN {3} ELSE 0 END AS REP_QTY
                                                FROM SKU_REPLENISHMENT SKU_REPLENISHMENT
                                                LEFT JOIN REPLENISHMENT REPLENISHMENT ON REPLENISHMENT.OWNER_ID=SKU_REPLENISHMENT.OWNER_ID
                                                                                          AND REPLENISHMENT.SKU_ID=SKU_REPLENISHMENT.SKU_ID
                                                                                          AND REPLENISHMENT.REPLENISHMENT_STATUS_SC IN ('10','20','30') {6} 
                                                LEFT JOIN (
                                                  SELECT SUM(((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY) ))- IFNULL(C.AVAILABLE_QTY,0) AS O_QTY, 
                                                  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID , IFNULL(D.STOCKUP_QTY,0) AS STOCKUP_QTY
                                                 FROM SHIPPING_ORDER SHIPPING_ORDER
                                                 LEFT JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN ( SELECT VINV.OWNER_ID, VINV.SKU_ID, SUM(VINV.AVAILABLE_QTY) AS AVAILABLE_QTY,VINV.LOC FROM VINV_LOT_LOC_LPN_CASE VINV WHERE {4} GROUP BY VINV.OWNER_ID,VINV.SKU_ID
                                                 ) C ON C.OWNER_ID=SHIPPING_ORDER_DETAIL.OWNER_ID AND C.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                                 LEFT JOIN (
                                                    SELECT ssd.OWNER_ID, ssd.SKU_ID,ssd.LOC, SUM(ssd.STOCKUP_QTY-sod.ALLOCATED_QTY-sod.PICKED_QTY-sod.REVIEWED_QTY-sod.SHIPPED_QTY) AS STOCKUP_QTY
                                                    FROM shipping_stockup_detail ssd
                                                    LEFT JOIN shipping_order_detail SOD ON SOD.SHIPPING_ORDER_ID= ssd.SHIPPING_ORDER_ID AND sod.LINE_ID= ssd.ORDER_LINE_ID
                                                    WHERE ssd.STOCKUP_STATUS_SC IN ('10','20') {5} 
                                                      AND SOD.SHIPPING_ORDER_ID NOT IN  (SELECT WAVE_DETAIL.SHIPPING_ORDER_ID FROM WAVE_DETAIL WHERE 1=1 {2})
                                                    GROUP BY ssd.OWNER_ID, ssd.SKU_ID,ssd.LOC 
                                                 ) D ON D.OWNER_ID=SHIPPING_ORDER_DETAIL.OWNER_ID AND D.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID AND D.LOC=C.LOC
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY))>0 
                                                 {2}
                                                 GROUP BY  SHIPPING_ORDER.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID,D.STOCKUP_QTY,C.AVAILABLE_QTY
                                                ) B ON B.OWNER_ID=SKU_REPLENISHMENT.OWNER_ID AND B.SKU_ID=SKU_REPLENISHMENT.SKU_ID
                                                WHERE SKU_REPLENISHMENT.IS_ACTIVE='Y'
                                                {1}
                                                GROUP BY SKU_REPLENISHMENT.OWNER_ID, SKU_REPLENISHMENT.SKU_ID,SKU_REPLENISHMENT.LINE_ID,SKU_REPLENISHMENT.LOC_MIN_QTY,SKU_REPLENISHMENT.LOC_MAX_QTY ,B.STOCKUP_QTY,B.O_QTY";
        #endregion


        #region review
        public static string getwaveReview = @" SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY , SUM(pick.REVIEWED_QTY) AS  REVIEWED_QTY ,pick.UPDATED_BY, pick.UPDATED_DATE   
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID 
LEFT JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID = pick.SHIPPING_ORDER_ID AND sod.LINE_ID=pick.ORDER_LINE_ID
WHERE pick.REVIEWED_QTY>0 {0}
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2, lot.EXTERNAL_LOT, IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3,pick.UPDATED_BY, pick.UPDATED_DATE 
ORDER BY pick.UPDATED_DATE DESC";

        public static string getwaveNoReview = @"SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY , SUM(pick.REVIEWED_QTY) AS  REVIEWED_QTY
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID  
WHERE (pick.PICKED_QTY-pick.REVIEWED_QTY)>0 {0} 
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2,lot.EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3
ORDER BY pick.SKU_ID  ";

        public static string getPickList = @"SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY,pick.SHIPPING_ORDER_ID,shipping_order.EXTERNAL_ORDER_ID,pick.ORDER_LINE_ID, pick.LOC
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID 
LEFT JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID=pick.SHIPPING_ORDER_ID AND sod.LINE_ID=pick.ORDER_LINE_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
WHERE {0} 
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2, lot.EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3,pick.SHIPPING_ORDER_ID,shipping_order.EXTERNAL_ORDER_ID,pick.ORDER_LINE_ID, pick.LOC
ORDER BY pick.SKU_ID ";

        public static string getPackingList = @"SELECT SPD.CARTON_NO,SPD.CARTON_STATUS,IFNULL(tp.CUSTOMER_ID,'') AS CUSTOMER_ID, IFNULL(tp.CUSTOMER_NAME,'') AS CUSTOMER_NAME,SP.SHIPPING_ORDER_ID,SL.SKU_ID,sl.SKU_NAME, IFNULL(SL.EXTERNAL_LOT,'') AS EXTERNAL_LOT, SUM(SL.PACKING_QTY) AS PACKING_QTY
, CASE WHEN SPD.CARTON_STATUS='10' THEN '空箱' WHEN SPD.CARTON_STATUS='20' THEN '装箱中' WHEN SPD.CARTON_STATUS='30' THEN '已封箱' WHEN SPD.CARTON_STATUS='42' THEN '称重' WHEN SPD.CARTON_STATUS='50' THEN '交接'  ELSE '' END CARTON_STATUS_SC
FROM shipping_packing SP 
LEFT JOIN shipping_packing_detail SPD ON SPD.SHIPPING_PACKING_ID= SP.SHIPPING_PACKING_ID 
LEFT JOIN shipping_packing_detail_list SL ON SL.SHIPPING_PACKING_ID= SPD.SHIPPING_PACKING_ID AND SL.CARTON_NO=SPD.CARTON_NO
LEFT JOIN shipping_trade_partner tp ON SP.SHIPPING_ORDER_ID=tp.SHIPPING_ORDER_ID
WHERE  SL.PACKING_QTY >0  {0} 
GROUP BY SPD.CARTON_NO, SPD.CARTON_STATUS, tp.CUSTOMER_ID ,tp.CUSTOMER_NAME ,SP.SHIPPING_ORDER_ID ,SL.SKU_ID,sl.SKU_NAME, SL.EXTERNAL_LOT
ORDER BY SPD.CARTON_NO";
        #endregion

        #region sowing

        public static string getwaveSowing = @"SELECT IFNULL(spd.CASE_MARKING,'') AS CASE_MARKING, stp.CUSTOMER_ID , stp.CUSTOMER_NAME, SUM(spd.PICKED_QTY) AS PICKED_QTY , SUM(spd.SOWING_QTY) AS SOWING_QTY, SUM(spd.PICKED_QTY-spd.SOWING_QTY) AS NOT_SOWING_QTY, COUNT(DISTINCT spd.SKU_ID) AS SKU_COUNT 
FROM shipping_order so 
LEFT JOIN shipping_trade_partner stp ON stp.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID
LEFT JOIN  shipping_pick_detail spd ON spd.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID  
WHERE so.ORDER_STATUS_SC<>'10' {0} 
GROUP BY spd.CASE_MARKING, stp.CUSTOMER_ID , stp.CUSTOMER_NAME 
ORDER BY stp.CUSTOMER_ID ASC  ";

        public static string getSowingFinish = @"SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY, pick.LOC
, SUM(pick.SOWING_QTY) AS SOWING_QTY,IFNULL(pick.CASE_MARKING,'') AS CASE_MARKING,IFNULL(pick.SOWING_BY,'') AS SOWING_BY ,IFNULL(DATE_FORMAT(pick.SOWING_DATE,'%Y-%m-%d'), '') AS SOWING_DATE, P.CUSTOMER_ID,  pick.SOWING_DATE AS UP_DATE
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID 
LEFT JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID=pick.SHIPPING_ORDER_ID AND sod.LINE_ID=pick.ORDER_LINE_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
LEFT JOIN shipping_trade_partner P ON P.SHIPPING_ORDER_ID= shipping_order.SHIPPING_ORDER_ID
WHERE {0}
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2, lot.EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3, pick.LOC
,pick.CASE_MARKING,pick.SOWING_BY,IFNULL(DATE_FORMAT(pick.SOWING_DATE,'%Y-%m-%d'), '') , P.CUSTOMER_ID,pick.SOWING_DATE
ORDER BY pick.SOWING_DATE DESC, pick.CASE_MARKING ASC, pick.SKU_NAME ASC,lot.EXTERNAL_LOT ASC ;";

        public static string getNotSowing = @"SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY, pick.LOC
, SUM(pick.SOWING_QTY) AS SOWING_QTY,IFNULL(pick.CASE_MARKING,'') AS CASE_MARKING,IFNULL(pick.SOWING_BY,'') AS SOWING_BY ,IFNULL(DATE_FORMAT(pick.SOWING_DATE,'%Y-%m-%d'), '') AS SOWING_DATE, P.CUSTOMER_ID
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID 
LEFT JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID=pick.SHIPPING_ORDER_ID AND sod.LINE_ID=pick.ORDER_LINE_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
LEFT JOIN shipping_trade_partner P ON P.SHIPPING_ORDER_ID= shipping_order.SHIPPING_ORDER_ID
WHERE {0} 
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2, lot.EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3, pick.LOC
,pick.CASE_MARKING,pick.SOWING_BY,IFNULL(DATE_FORMAT(pick.SOWING_DATE,'%Y-%m-%d'), '') , P.CUSTOMER_ID
ORDER BY pick.CASE_MARKING ASC, pick.SKU_NAME ASC,lot.EXTERNAL_LOT ASC ;";

        public static string getNotSowingCount = @"SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY, SUM(pick.SOWING_QTY) AS SOWING_QTY 
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID 
LEFT JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID=pick.SHIPPING_ORDER_ID AND sod.LINE_ID=pick.ORDER_LINE_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
LEFT JOIN shipping_trade_partner P ON P.SHIPPING_ORDER_ID= shipping_order.SHIPPING_ORDER_ID
WHERE {0} 
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2, lot.EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3
ORDER BY pick.SKU_NAME ASC,lot.EXTERNAL_LOT ASC ;  ";

        public static string getSowingPickList = @"SELECT pick.SKU_ID, pick.SKU_NAME, IFNULL(sku.SKU_NAME2,'') AS SKU_NAME2, IFNULL(lot.EXTERNAL_LOT,'') AS EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') AS PRODUCE_DATE, IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),'') AS EXPIRE_DATE,IFNULL(skuu.SKU_UDF1,'') AS SKU_UDF1,IFNULL(skuu.SKU_UDF2,'') AS SKU_UDF2,IFNULL(skuu.SKU_UDF3,'') AS SKU_UDF3, SUM(pick.PICKED_QTY) AS PICKED_QTY,pick.SHIPPING_ORDER_ID,IFNULL(shipping_order.EXTERNAL_ORDER_ID,'') AS EXTERNAL_ORDER_ID,pick.ORDER_LINE_ID, pick.LOC
, SUM(pick.SOWING_QTY) AS SOWING_QTY,IFNULL(pick.CASE_MARKING,'') AS CASE_MARKING,IFNULL(pick.SOWING_BY,'') AS SOWING_BY ,IFNULL(DATE_FORMAT(pick.SOWING_DATE,'%Y-%m-%d'), '') AS SOWING_DATE, P.CUSTOMER_ID
FROM shipping_pick_detail pick 
LEFT JOIN lot_attribute lot ON lot.LOT=pick.LOT 
LEFT JOIN sku sku ON sku.OWNER_ID=pick.OWNER_ID AND sku.SKU_ID= pick.SKU_ID 
LEFT JOIN sku_udf skuu ON skuu.OWNER_ID=pick.OWNER_ID AND skuu.SKU_ID= pick.SKU_ID 
LEFT JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID=pick.SHIPPING_ORDER_ID AND sod.LINE_ID=pick.ORDER_LINE_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
LEFT JOIN shipping_trade_partner P ON P.SHIPPING_ORDER_ID= shipping_order.SHIPPING_ORDER_ID
WHERE {0} 
GROUP BY pick.SKU_ID, pick.SKU_NAME,sku.SKU_NAME2, lot.EXTERNAL_LOT,IFNULL(DATE_FORMAT(lot.PRODUCE_DATE,'%Y-%m-%d'), '') , IFNULL(DATE_FORMAT(lot.EXPIRE_DATE,'%Y-%m-%d'),''), skuu.SKU_UDF1,skuu.SKU_UDF2,skuu.SKU_UDF3,pick.SHIPPING_ORDER_ID,IFNULL(shipping_order.EXTERNAL_ORDER_ID,''),pick.ORDER_LINE_ID, pick.LOC
,pick.CASE_MARKING,pick.SOWING_BY,IFNULL(DATE_FORMAT(pick.SOWING_DATE,'%Y-%m-%d'), '') , P.CUSTOMER_ID
ORDER BY pick.CASE_MARKING ASC, pick.SKU_NAME ASC,lot.EXTERNAL_LOT ASC ; ";

        #endregion

        #region Zalnolor

        #region 调拨差异单回传
        public static string GetZalnolorFeeBackOrderSql = @"
SELECT 
  spd.shipping_order_id AS cgeneralhid,
  GROUP_CONCAT(spd.PICK_ID) AS temp_id,
  sod.EXTERNAL_LINE_ID AS vnotebody,
  sod.sku_id AS cinventoryid,
  SUM(spd.shipped_qty) AS ninnum,
  spd.PACK_ID AS cquoteunitid,
   MAX(spd.SHIPPED_DATE) AS dbizdate,
  COUNT(*) AS ninassistnum,
  so.ORDER_TYPE_SC AS cbilltypecode,
  so.EXTERNAL_ORDER_ID AS vbillcode,
  MAX(spd.SHIPPED_DATE) AS tmaketime,
  so.WH_ID AS cwarehouseid,
  sod.owner_id AS pk_corp,
  '' AS cdptid,
  so.CREATED_BY AS cbizid,
  '' AS castunitid,
  '' AS pk_calbody,
  '' AS cdispatcherid,
  spd.shipped_by AS cwhsmanagerid,
  '' AS vnote,
  su.SO_UDF1 AS trailernumber,
  GROUP_CONCAT(DISTINCT A.UPDATED_BY) AS COPERATORID,
  su.SO_REMARK AS PK_WMS
  FROM shipping_pick_detail spd 
  LEFT JOIN shipping_order_detail sod ON spd.SHIPPING_ORDER_ID = sod.shipping_order_id AND spd.ORDER_LINE_ID = sod.LINE_ID 
  LEFT JOIN shipping_order so ON spd.SHIPPING_ORDER_ID = so.shipping_order_id 
  LEFT JOIN shipping_udf su ON su.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
  LEFT JOIN ( SELECT GROUP_CONCAT( DISTINCT PD.UPDATED_BY) AS UPDATED_BY,PD.SHIPPING_ORDER_ID,PD.ORDER_LINE_ID FROM shipping_pick_detail PD GROUP BY PD.SHIPPING_ORDER_ID,PD.ORDER_LINE_ID ) A 
                  ON spd.SHIPPING_ORDER_ID = A.shipping_order_id AND spd.ORDER_LINE_ID= A.ORDER_LINE_ID
WHERE so.ORDER_TYPE_SC IN ({0}) 
  AND spd.ORDER_STATUS_SC = 150  AND spd.SHIPPED_QTY>0
  AND spd.EDI_SYNC_FLG != 'Y' 
GROUP BY spd.shipping_order_id,
  sod.EXTERNAL_LINE_ID,
  sod.owner_id,
  sod.sku_id,
  spd.PACK_ID,
  so.ORDER_TYPE_SC,
  so.EXTERNAL_ORDER_ID,
  so.WH_ID,
  so.CREATED_BY,
  spd.shipped_by ,su.SO_UDF1, su.SO_REMARK 
";

        public static string GetZalnolorFeeBackReceiptSql = @"
SELECT 
  rdh.RECEIPT_ID AS cgeneralhid,
  GROUP_CONCAT(rdH.GUID) AS temp_id,
  rd.EXTERNAL_LINE_ID AS vnotebody,
  rd.SKU_ID AS cinventoryid,
  SUM(rdh.received_qty) AS ninnum,
  rdh.PACK_ID AS cquoteunitid,
   MAX(rdh.RECEIPT_DATE) AS dbizdate,
  COUNT(*) AS ninassistnum,
  r.RECEIPT_TYPE_SC AS cbilltypecode,
  r.EXTERNAL_RECEIPT_ID AS vbillcode,
  r.RECEIPT_DATE AS tmaketime,
  r.WH_ID AS cwarehouseid,
  rdh.owner_id AS pk_corp,
  '' AS cdptid,
  r.CREATED_BY AS cbizid,
  '' AS castunitid,
  '' AS pk_calbody,
  '' AS cdispatcherid,
  rdh.created_by AS cwhsmanagerid,
  '' AS vnote ,
  RU.R_REMARK AS PK_WMS
  FROM receipt_detail_history rdh 
  LEFT JOIN receipt_detail rd  ON rdh.RECEIPT_ID = rd.RECEIPT_ID AND rdh.receipt_line_id = rd.LINE_ID 
  LEFT JOIN receipt r ON rdh.RECEIPT_ID = r.RECEIPT_ID 
  LEFT JOIN receipt_udf RU ON RU.RECEIPT_ID=R.RECEIPT_ID
WHERE r.receipt_type_sc IN ({0})
 #AND rd.RECEIPT_STATUS_SC = 150 
  AND rdh.IS_EDI_SYNC_FLG != 'Y' 
  AND r.RECEIPT_DATE IS NOT NULL
GROUP BY rdh.RECEIPT_ID,
  rd.EXTERNAL_LINE_ID,
  rd.SKU_ID,
  rdh.PACK_ID, 
  r.RECEIPT_TYPE_SC,
  r.EXTERNAL_RECEIPT_ID,
  r.RECEIPT_DATE,
  r.WH_ID,
  rdh.owner_id,
  r.CREATED_BY,
  rdh.created_by,
  RU.R_REMARK  
";
        #endregion



        /// <summary>
        /// 获取入库单板信息
        /// </summary>
        public static string ZalnolorGetInPalletInfoReceiptSql = @"
                        SELECT r.RECEIPT_ID AS BillNO,
                        r.RECEIPT_TYPE_SC AS BillType,
                        rd.LINE_ID AS EntryID,
                        rd.LPN_ID AS PalletNO,
                        rd.SKU_ID AS MaterialCode,
                        rd.SKU_NAME AS MaterialName,
                        sb.B_UDF1 AS SKU,
                        sku.SKU_SIZE AS Specification,
                        rd.LOT_ATTR03 AS MachineID,
                        rd.LOT_ATTR02 AS Inspector,
                        rd.LOT_ATTR01 AS ProduceShift,
                        (CASE rd.PRODUCE_DATE WHEN '0001-01-01 00:00:00' THEN NULL ELSE rd.PRODUCE_DATE END)  AS ProduceDate,
                        rd.EA_UOM_ID AS PriUnit,
                        '托' AS AuxUnit,
                        pk.AuxQty,pk.PriQty
                        FROM receipt r
                        LEFT JOIN receipt_udf ru
                        ON r.RECEIPT_ID=ru.RECEIPT_ID
                        JOIN v_receipt_detail_list rd
                        ON r.RECEIPT_ID=rd.RECEIPT_ID
                        JOIN sku
                        ON rd.SKU_ID=sku.SKU_ID AND sku.OWNER_ID=rd.OWNER_ID
                        JOIN sku_barcode sb
                        on sku.SKU_ID=sb.SKU_ID AND sku.OWNER_ID=sb.OWNER_ID
                        JOIN (
                        SELECT PACK_ID,SUM(CASE PACK_LEVEL WHEN 1 THEN PACK_QTY ELSE 1 END) AS AuxQty,        
                        SUM(CASE PACK_LEVEL WHEN 4 THEN PACK_QTY ELSE 1 END) AS PriQty 
                        FROM pack_detail
                        WHERE PACK_LEVEL IN (1,4)
                        GROUP BY PACK_ID
                        ) pk
                        ON rd.PACK_ID=pk.PACK_ID
                        WHERE r.WH_ID={0}
                        AND r.RECEIPT_STATUS_SC=10
                        AND r.RECEIPT_TYPE_SC IN ({1})
                        AND (ru.R_UDF20='N' OR ru.R_UDF20 IS NULL) ; ";


        /// <summary>
        /// 获取WMS入库单板数据
        /// </summary>
        public static string ZalnolorGetInPalletInfoReceiptSqls = @"
                        SELECT vrl.RECEIPT_ID BillNO,
                        vrl.RECEIPT_TYPE_SC BillType,
                        rdl.LINE_ID  EntryID,
                        rdl.LPN_ID  PalletNO,
                        rdl.SKU_ID MaterialCode,
                        rdl.SKU_NAME MaterialName,
                        rdl.LOT_ATTR08 MachineID,
                        rdl.LOT_ATTR05 Inspector,
                        rdl.LOT_ATTR01 ProduceShift,
                        DATE_FORMAT(rdl.PRODUCE_DATE, '%Y-%m-%d %H:%i:%s')  ProduceDate ,
                        rdl.PALLETIZED_QTY PriQty,
                        '1' AuxQty,
                        skl.SKU_SPEC Specification,
                        skl.SKU_GROUP2 Brand
                        FROM  v_receipt_list vrl
                        inner join v_receipt_detail_list vrdl on vrl.RECEIPT_ID=vrdl.RECEIPT_ID
                        inner join receipt_detail_lpn rdl on  rdl.RECEIPT_ID=vrdl.RECEIPT_ID and rdl.RECEIPT_LINE_ID=vrdl.LINE_ID 
                        LEFT join v_sku_list skl on skl.SKU_ID=rdl.SKU_ID and skl.OWNER_ID={0}
                        where vrl.RECEIPT_TYPE_SC in({1})  and (rdl.RDL_UDF1='N' or  rdl.RDL_UDF1 is NULL)";


        /// <summary>
        /// 获取已完成入库单板数据
        /// </summary>
        public static string ZalnolorGetInPalletInfoReceiptHistorySql = @"
                        SELECT r.RECEIPT_ID AS BillNO,
                        r.RECEIPT_TYPE_SC AS BillType,
                        rd.RECEIPT_LINE_ID AS EntryID,
                        rd.LPN_ID AS PalletNO,
                        rd.SKU_ID AS MaterialCode,
                        rd.SKU_NAME AS MaterialName,
                        sb.B_UDF2 AS SKU,
                        sku.SKU_SIZE AS Specification,
                        rd.LOT_ATTR08 AS MachineID,
                        rd.LOT_ATTR05 AS Inspector,
                        rd.LOT_ATTR01 AS ProduceShift,
                        (CASE rd.PRODUCE_DATE WHEN '0001-01-01 00:00:00' THEN NULL ELSE rd.PRODUCE_DATE END)  AS ProduceDate,
                        rd.EA_UOM_ID AS PriUnit,
                        '托' AS AuxUnit,
                        pk.AuxQty,pk.PriQty
                        FROM receipt r
                        LEFT JOIN receipt_udf ru
                        ON r.RECEIPT_ID=ru.RECEIPT_ID
                        JOIN receipt_detail_history rd
                        ON r.RECEIPT_ID=rd.RECEIPT_ID
                        JOIN sku
                        ON rd.SKU_ID=sku.SKU_ID AND sku.OWNER_ID=rd.OWNER_ID
                        JOIN sku_barcode sb
                        on sku.SKU_ID=sb.SKU_ID AND sku.OWNER_ID=sb.OWNER_ID
                        JOIN (
                        SELECT PACK_ID,SUM(CASE PACK_LEVEL WHEN 1 THEN PACK_QTY ELSE 1 END) AS AuxQty,        
                        SUM(CASE PACK_LEVEL WHEN 4 THEN PACK_QTY ELSE 1 END) AS PriQty 
                        FROM pack_detail
                        WHERE PACK_LEVEL IN (1,4)
                        GROUP BY PACK_ID
                        ) pk
                        ON rd.PACK_ID=pk.PACK_ID
                        WHERE r.WH_ID={0}
                        AND r.RECEIPT_STATUS_SC=40
                        AND r.RECEIPT_TYPE_SC IN ({1})
                        AND (ru.R_UDF20='N' OR ru.R_UDF20 IS NULL) ; ";

        /// <summary>
        /// 获取条码移动单板数据
        /// </summary>
        public static string ZalnolorGetMovePalletInfoSql = @"SELECT IM.MOVE_ID AS BillNO,
                        IM.MOVE_TYPE_SC AS BillType,
                        IM.MOVE_UDF1,
                        IMPD.GUID,
                        IMPD.LINE_ID AS EntryID,
                        IMPD.LPN_ID AS PalletNO,
                        IMPD.LOT AS BatchNO,
                        IMPD.SKU_ID AS MaterialCode,
                        IMPD.EA_UOM_ID AS CommitUnit,
                        IMPD.PACK_ID,
                        IMPD.MOVE_QTY,
                        pk.CommitQty
                        FROM inv_move IM
                        LEFT JOIN inv_move_pick_detail IMPD
                        ON IM.MOVE_ID=IMPD.MOVE_ID
                        JOIN (
                        SELECT PACK_ID,SUM(CASE PACK_LEVEL WHEN 3 THEN PACK_QTY ELSE 1 END) AS CommitQty 
                        FROM pack_detail
                        WHERE PACK_LEVEL IN (3)
                        GROUP BY PACK_ID
                        ) pk
                        ON IMPD.PACK_ID=PK.PACK_ID
                        WHERE IMPD.MOVE_STATUS_SC =10
                        AND IM.MOVE_MODE_SC IN ({0})
                        AND IM.MOVE_TYPE_SC IN ({1})                       
                        AND (IMPD.IS_EDI_SYNC_FLG='N' OR IMPD.IS_EDI_SYNC_FLG IS NULL)";

        #endregion


        /// <summary>
        /// 获取DPS出库数据
        /// </summary>
        public static string getWavesToDpsSql = @"  SELECT w.WAVE_ID,wd.LINE_ID,sod.SHIPPING_ORDER_ID,sod.EXTERNAL_ORDER_ID,so.ORDER_TYPE_SC
                                                       ,stp.CUSTOMER_ID,stp.CUSTOMER_NAME,stp.CUSTOMER_PHONE,stp.CUSTOMER_CONTACT,stp.CUSTOMER_ADDRESS
                                                       ,spd.SKU_ID,spd.SKU_NAME,su.SKU_UDF1 ItemUdf1,s.SKU_CLASS_ID ProductTypeID
                                                       ,s.SKU_NAME2 ItemDesc,spd.PICKED_QTY ALLOCATED_QTY,s.GROSS_WGT NET_WGT,spd.PICK_ID,sod.UNIT_PRICE Price,
                                                        so.SO_ID,sod.LINE_ID NUMBER_ID,s.COUNTRY_OF_ORIGIN,su1.SO_REMARK,spd.LOC LOC
                                                    FROM wave w
                                                    INNER JOIN wave_detail wd ON w.WAVE_ID = wd.WAVE_ID
                                                    INNER JOIN shipping_order so ON wd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
                                                    INNER JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
                                                    INNER JOIN shipping_pick_detail spd ON spd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID AND spd.ORDER_LINE_ID = sod.LINE_ID
                                                    LEFT JOIN shipping_trade_partner stp ON stp.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
                                                    LEFT JOIN shipping_udf su1 ON su1.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
                                                    INNER JOIN sku s ON sod.SKU_ID = s.SKU_ID AND sod.OWNER_ID = s.OWNER_ID
                                                    LEFT JOIN sku_udf su ON su.SKU_ID = s.SKU_ID AND s.OWNER_ID = su.OWNER_ID
                                                    WHERE ( @ownerids IS NULL OR FIND_IN_SET(w.OWNER_ID,@ownerids)) AND
                                                          ( @pickstatus IS NULL OR FIND_IN_SET(spd.ORDER_STATUS_SC,@pickstatus)) AND
                                                          ((spd.ORDER_STATUS_SC = 30 AND IFNULL(spd.EDI_SYNC_FLG,'N') = 'N') -- PartPicked 25 Picked 30
                                                          OR (spd.ORDER_STATUS_SC = 25 AND IFNULL(spd.IS_ASSIGN,'N') = 'Y' AND IFNULL(spd.EDI_SYNC_FLG,'N') = 'N')) ";

        /// <summary>
        /// 获取待出库订单
        /// </summary>
        public static string GetShippingOrderToEleLabelSql = @"SELECT
  *
FROM shipping_order vsl
  INNER JOIN shipping_transport st
    ON vsl.SHIPPING_ORDER_ID = st.SHIPPING_ORDER_ID
  INNER JOIN shipping_process_list spl
    ON spl.ORDER_ID = vsl.SHIPPING_ORDER_ID
    AND spl.EXECUTE_OPSTEP_SC = 70
    AND spl.PROCESS_STATUS = 30
WHERE vsl.ORDER_STATUS_SC IN (20,25)
AND vsl.IS_WAVE = 'Y'
AND vsl.SHIPPING_ORDER_ID IN (SELECT
    spd.SHIPPING_ORDER_ID
  FROM shipping_pick_detail spd
    INNER JOIN location l
      ON spd.LOC = l.LOC
    INNER JOIN pack_detail pd
      ON pd.PACK_ID = spd.PACK_ID
      AND pd.PACK_LEVEL = '3'
  WHERE spd.ORDER_STATUS_SC = 10
  AND (l.LOC_USAGE_SC = 'PieceLoc'
  OR (l.LOC_USAGE_SC = 'CaseLoc'
  AND spd.ALLOCATED_QTY < pd.PACK_QTY))
  AND (#SkuWhere#)
  AND (spd.CARTON_BOX IS NULL
  OR spd.CARTON_BOX = '')
  AND IFNULL(spd.PICK_UDF10, 'N') != 'Y')
ORDER BY vsl.WAVE_ID ASC, st.ROUTE DESC, vsl.SHIPPING_ORDER_ID ASC
LIMIT {0}, {1}";


        /// <summary>
        /// 获取出库容器明细
        /// </summary>
        public static string GetShippingContainerInfo = @"SELECT SHIPPING_ORDER_ID ShippingOrderId,
                    SKU_ID SkuId,
                    COUNT(DISTINCT SHIPPING_CONTAINER_ID) ScontainerCount,
                    SUM(SCONTAINER_QTY) ScontainerQty
                    FROM shipping_container_detail
                    WHERE SHIPPING_ORDER_ID IN ({0})
                    GROUP BY SHIPPING_ORDER_ID, SKU_ID";
    }
}
