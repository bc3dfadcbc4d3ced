/*
 * Builds raw SQL text for warehouse queries: each static method picks or assembles a template,
 * fills its placeholders with string.Format and returns the text for the caller to run. The order,
 * wave review and sowing builders choose a template by name. They then rewrite IFNULL to ISNULL on
 * SQL Server or NVL on Oracle, using the EF Core DatabaseFacade only to detect the provider. An
 * unknown name yields an empty string. The other builders return MySQL-style text (DATE_FORMAT,
 * FIND_IN_SET, LIMIT) with @-named parameters that the caller must bind, and are never rewritten.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 存放SQL的类
    /// </summary>
    public partial class DBSql
    {
        /// <summary>
        /// 拿到获取订单的SQL语句，格式化
        /// </summary>
        /// <param name="SqlName">格式化的方法</param>
        /// <param name="Database">数据库类型</param>
        public static string GetRepOrderSql(string SqlName, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database, params string[] Para)
        {
            // Stays empty for any name other than STD or ORDER, so an unknown name returns an
            // empty string rather than throwing.
            string sqlResult = string.Empty;
            // Trim and ToUpper make the match ignore case and surrounding spaces, so " order "
            // selects the same template as "ORDER". A null SqlName throws here.
            switch (SqlName.Trim().ToUpper())
            {
                // Both names fall through to the one template below.
                case "STD":
                case "ORDER":
                    // Lists order lines that still need stock: ORIGINAL_QTY minus preallocated,
                    // allocated, picked, reviewed, shipped and stock-up quantities must stay above
                    // zero, e.g. 10-2-3-0-0-0-1=4 passes. AVAILABLE_QTY comes from derived table
                    // A, which sums inventory less allocated, picked, putaway, hold and takeup
                    // quantities per owner and SKU. Its LEFT JOIN leaves it null when no inventory
                    // row matches. {0} receives the caller's extra condition, so it must be empty
                    // or begin with AND. Nothing is selected from SKU_UDF or
                    // SHIPPING_TRADE_PARTNER, but both are in scope for that condition.
                    string strSql = @"SELECT WAVE_DETAIL.WAVE_ID,SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID,SHIPPING_ORDER_DETAIL.LINE_ID,
                                    SHIPPING_ORDER_DETAIL.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID,SHIPPING_ORDER_DETAIL.SKU_NAME
                                    ,A.INVQTY AS AVAILABLE_QTY ,SKU.PACK_ID,'50' AS PRIPRITY,SHIPPING_ORDER_DETAIL.SKU_OWNER_ID
                                    FROM SHIPPING_ORDER SHIPPING_ORDER                                   
                                    INNER JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID 
                                    INNER JOIN V_SKU_LIST SKU ON SKU.OWNER_ID=SHIPPING_ORDER_DETAIL.SKU_OWNER_ID AND SKU.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                    LEFT JOIN SKU_UDF SKU_UDF ON SKU_UDF.OWNER_ID= SHIPPING_ORDER_DETAIL.SKU_OWNER_ID AND SKU_UDF.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                    LEFT JOIN SHIPPING_TRADE_PARTNER SHIPPING_TRADE_PARTNER ON SHIPPING_TRADE_PARTNER.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID                                   
                                    LEFT JOIN WAVE_DETAIL WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID
                                    LEFT JOIN (SELECT SUM((((((INV_LOT_LOC_LPN_CASE.INV_QTY- INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY) - INV_LOT_LOC_LPN_CASE.PICKED_QTY) - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY) - INV_LOT_LOC_LPN_CASE.HOLD_QTY) - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)) AS INVQTY
                                        , INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID FROM INV_LOT_LOC_LPN_CASE INV_LOT_LOC_LPN_CASE GROUP BY  INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID) A ON A.OWNER_ID=SHIPPING_ORDER_DETAIL.OWNER_ID AND A.SKU_ID=SKU.SKU_ID
                                    WHERE ((((((SHIPPING_ORDER_DETAIL.ORIGINAL_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY)-SHIPPING_ORDER_DETAIL.PICKED_QTY)-SHIPPING_ORDER_DETAIL.REVIEWED_QTY)-SHIPPING_ORDER_DETAIL.SHIPPED_QTY)-SHIPPING_ORDER_DETAIL.STOCKUP_QTY) >0 {0}
                                    ORDER BY SKU.OWNER_ID,SKU.SKU_ID ";
                    // Para must hold at least one element because the template contains {0}, and
                    // an empty array throws FormatException. Extra elements are ignored, and Para
                    // text is inserted verbatim into the SQL.
                    sqlResult = string.Format(strSql, Para);
                    break;
                default:
                    break;
            }
            // The rewrite runs after formatting, so it also converts IFNULL inside caller-supplied
            // fragments. The template itself has no IFNULL. On other providers the text is left
            // unchanged.
            if (Database.IsSqlServer())
            {
                sqlResult = sqlResult.Replace("IFNULL", "ISNULL");
            }
            else if (Database.IsOracle())
            {
                sqlResult = sqlResult.Replace("IFNULL", "NVL");
            }
            return sqlResult;
        }

        /// <summary>
        /// 波次复核数据库
        /// </summary>
        public static string GetWaveReviewSql(string SqlName, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database, params string[] Para)
        {
            string sqlResult = string.Empty;
            // Unlike GetRepOrderSql, the name must match exactly, including case. No default
            // branch exists, so any other name returns an empty string.
            switch (SqlName)
            {
                case "GET_WAVEREVIEW":
                    // Para fills the template's numbered placeholders. If it has fewer elements
                    // than the highest placeholder needs, string.Format throws FormatException.
                    sqlResult = string.Format(DBSql.getwaveReview, Para);
                    break;
                case "GET_WAVENOREVIEW":
                    sqlResult = string.Format(DBSql.getwaveNoReview, Para);
                    break;
                case "GET_PICKLIST":
                    sqlResult = string.Format(DBSql.getPickList, Para);
                    break;
                case "GET_PACKINGLIST":
                    sqlResult = string.Format(DBSql.getPackingList, Para);
                    break;
            }
            // Same dialect rewrite as in GetRepOrderSql; it applies to whichever template was
            // chosen, or to the empty string.
            if (Database.IsSqlServer())
            {
                sqlResult = sqlResult.Replace("IFNULL", "ISNULL");
            }
            else if (Database.IsOracle())
            {
                sqlResult = sqlResult.Replace("IFNULL", "NVL");
            }
            return sqlResult;
        }
        #region 播种SQL
        /// <summary>
        /// Chooses one of five sowing templates by exact, case-sensitive name, formats it with Para
        /// and applies the same IFNULL rewrite. An unmatched name returns an empty string.
        /// </summary>
        public static string GetWaveSowingSql(string SqlName, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database, params string[] Para)
        {
            string sqlResult = string.Empty;
            switch (SqlName)
            {
                case "SOWING_COUNT":
                    sqlResult = string.Format(DBSql.getwaveSowing, Para);
                    break;
                case "SOWING_SCAN":
                    sqlResult = string.Format(DBSql.getSowingFinish, Para);
                    break;
                case "SOWING_NOTSING":
                    sqlResult = string.Format(DBSql.getNotSowing, Para);
                    break;
                case "SOWING_NOTSCAN":
                    sqlResult = string.Format(DBSql.getNotSowingCount, Para);
                    break;
                case "SOWING_PICKLIST":
                    sqlResult = string.Format(DBSql.getSowingPickList, Para);
                    break;

            }
            if (Database.IsSqlServer())
            {
                sqlResult = sqlResult.Replace("IFNULL", "ISNULL");
            }
            else if (Database.IsOracle())
            {
                sqlResult = sqlResult.Replace("IFNULL", "NVL");
            }
            return sqlResult;
        }
        #endregion

        #region 发货预测
        /// <summary>
        /// 获取发货预测数据参数
        /// </summary>
        /// <param name="parType">默认获取的waveId，1为预约单号</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">条数</param>
        public static string GetPredictionVolumeSql(int parType, int pageIndex, int pageSize)
        {
            string strWhere = "";
            // Zero filters by wave, and every other value, not only 1, filters by appointment
            // date. Either way, @pWhere must be bound by the caller.
            if (parType == 0)
            {
                // FIND_IN_SET matches the wave id against a comma-separated list in @pWhere, such
                // as "W1,W2". Spaces after the commas would stop later entries from matching.
                strWhere = " AND FIND_IN_SET(wd.WAVE_ID,@pWhere)";
            }
            else
            {
                // Both sides are reduced to year-month-day, so an appointment at any time of the
                // given day matches.
                strWhere = " AND DATE_FORMAT(BBB.APPOINTMENT_DATE,'%Y-%m-%d') = DATE_FORMAT(@pWhere,'%Y-%m-%d')";
            }

            // The inner query gathers per-line quantities for warehouse @pWhid, and the outer
            // query groups them by warehouse and customer. It counts quantities in packs and
            // weights as NET_WGT × qty / 1000. Lines whose receipt flag RD_UDF9 is 'C' add nothing
            // to planned volume and weight but still count in PLANNUMBER. Required ship dates are
            // the latest receipt date +1, appointment +1 or wave creation +2 days, falling back to
            // today. The offset is (pageIndex-1)×pageSize, so page 3 of size 20 gives LIMIT 40,20.
            return string.Format(@"SELECT
                                   AAA.CUSTOMER_ID AS SHOPCODE 
                                  ,AAA.CUSTOMER_NAME AS SHOPNAME 
                                  ,AAA.CUSTOMER_UDF10 AS DISPATCHAREA 
                                  ,SUM(AAA.ORDER_QTY/AAA.PACK_QTY) AS PLANNUMBER
                                  ,SUM((CASE WHEN AAA.RD_UDF9 ='C' THEN '0' ELSE AAA.ORDER_QTY END) /AAA.PACK_QTY * AAA.VOLUME) AS PLANVOLUME 
                                  ,SUM((CASE WHEN AAA.RD_UDF9 ='C' THEN '0' ELSE AAA.ORDER_QTY END) * AAA.NET_WGT /1000) AS PLANWEIGHT 
    
                                  ,SUM((AAA.PICKED_QTY + AAA.ALLOCATED_QTY)/AAA.PACK_QTY) AS PICKNUMBER
                                  ,SUM((AAA.PICKED_QTY+AAA.ALLOCATED_QTY)/AAA.PACK_QTY *AAA.VOLUME) AS PICKVOLUME 
                                  ,SUM((AAA.PICKED_QTY + AAA.ALLOCATED_QTY) * AAA.NET_WGT / 1000) AS PICKWEIGHT
                  
                                  ,SUM(AAA.STOCKUP_QTY / AAA.PACK_QTY) AS PANUMBER
                                  ,SUM(AAA.STOCKUP_QTY / AAA.PACK_QTY * AAA.VOLUME) AS PAVOLUME 
                                  ,SUM(AAA.STOCKUP_QTY * AAA.NET_WGT / 1000) AS PAWEIGHT 
                                  ,0 AS GZNUMBER 
                                  ,0 AS GZVOLUME 
                                  ,0 AS GZWEIGHT 
                                  ,DATE_FORMAT(IFNULL(DATE_ADD(MAX(AAA.RECEIPT_DATE),INTERVAL 1 DAY),CURDATE()),'%Y-%m-%d') AS REQUIRESHIPTIMERECIVE -- 要求发货日期预约 参数为预约日期取不到收货日期取预约日期，参数为波次号时波次最晚创建时间+2天
                                  ,DATE_FORMAT(IFNULL(DATE_ADD(MAX(AAA.APPOINTMENT_DATE),INTERVAL 1 DAY),CURDATE()),'%Y-%m-%d') AS REQUIRESHIPTIMEAPPOINT -- 预约日期
                                  ,DATE_FORMAT(IFNULL(DATE_ADD(MAX(AAA.CREATED_DATE),INTERVAL 2 DAY),CURDATE()),'%Y-%m-%d') AS  REQUIRESHIPTIMEWAVE -- 如果是波次的话  取这个要求发货日期
                                  ,'' AS ACTUALSHIPTIME 
                                  ,DATE_FORMAT(MAX(AAA.REQUEST_ARRIVAL_DATE),'%Y-%m-%d') AS REQUIREARRIVETIME 
                                  ,AAA.WH_ID AS WAREHOUSECODE 
                                  ,AAA.WH_NAME AS WAREHOUSENAME 
                                FROM 
                                  (
                                   SELECT 
                                   wc.WH_GID
                                  ,wc.WH_ID
                                  ,wc.WH_NAME 
                                  ,stp.CUSTOMER_ID 
                                  ,stp.CUSTOMER_NAME
                                  ,wd.WAVE_ID AS WAVE_ID
                                  ,so.SHIPPING_ORDER_ID
                                  ,sod.EXTERNAL_ORDER_ID
                                  ,s.NET_WGT 
                                  ,s.VOLUME 
                                  ,s.GROSS_WGT 
                                  ,sod.PACK_QTY  
                                  ,sod.ORDER_QTY 
                                  ,sod.STOCKUP_QTY 
                                  ,sod.ALLOCATED_QTY 
                                  ,sod.PICKED_QTY 
                                  ,sod.SHIPPED_QTY 
                                  ,DATE_FORMAT(so.REQUEST_SHIP_DATE,'%Y-%m-%d') AS REQUEST_SHIP_DATE 
                                  ,DATE_FORMAT(r.RECEIPT_DATE,'%Y-%m-%d') AS RECEIPT_DATE -- 收货日期
                                  ,DATE_FORMAT(so.ACTUAL_SHIP_DATE,'%Y-%m-%d') AS ACTUAL_SHIP_DATE 
                                  ,DATE_FORMAT(so.REQUEST_ARRIVAL_DATE,'%Y-%m-%d') AS REQUEST_ARRIVAL_DATE 
                                  ,DATE_FORMAT(so.ORDER_DATE,'%Y-%m-%d') AS ORDER_DATE 
                                  ,DATE_FORMAT(so.CLOSED_DATE,'%Y-%m-%d') AS CLOSED_DATE 
                                  ,DATE_FORMAT(BBB.APPOINTMENT_DATE,'%Y-%m-%d') AS APPOINTMENT_DATE -- 预约日期
                                  ,r.EXTERNAL_RECEIPT_ID 
                                  ,(SELECT rdu.RD_UDF9 
                                    FROM receipt r1 
                                    LEFT JOIN receipt_detail rd ON rd.RECEIPT_ID = r1.RECEIPT_ID
                                    LEFT JOIN receipt_detail_udf rdu ON rdu.RECEIPT_ID = r1.RECEIPT_ID AND rdu.LINE_ID = rd.LINE_ID
                                    WHERE r1.EXTERNAL_RECEIPT_ID = sod.BUYER_PO AND rd.SKU_ID = sod.SKU_ID LIMIT 1) AS RD_UDF9 
                                  ,c.CUSTOMER_UDF10 
                                  ,wd.CREATED_DATE
                                FROM shipping_order so
                                INNER JOIN shipping_order_detail sod ON sod.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
                                INNER JOIN wh_config wc ON wc.WH_GID = so.WH_ID
                                LEFT JOIN shipping_trade_partner stp ON stp.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID
                                LEFT JOIN wave_detail wd ON wd.SHIPPING_ORDER_ID = sod.SHIPPING_ORDER_ID
                                LEFT JOIN receipt r ON r.EXTERNAL_RECEIPT_ID = sod.BUYER_PO  
                                LEFT JOIN sku s ON s.SKU_ID = sod.SKU_ID AND s.OWNER_ID = sod.SKU_OWNER_ID                                
                                LEFT JOIN customer c ON stp.CUSTOMER_ID = c.CUSTOMER_ID
                                LEFT JOIN 
                                    (
                                            SELECT 
                                                WH_ID,
                                                RECEIPT_ID,
                                                EXTERNAL_RECEIPT_ID,
                                                MIN(APPOINTMENT_DATE) AS APPOINTMENT_DATE
                                            FROM
                                                receipt_appointment_detail
                                            GROUP BY WH_ID,RECEIPT_ID,EXTERNAL_RECEIPT_ID
                                        ) AS BBB ON BBB.RECEIPT_ID = r.RECEIPT_ID
                                        AND BBB.WH_ID = r.WH_ID
                                WHERE so.WH_ID = @pWhid {2}
                                ) AS AAA
                                GROUP BY AAA.WH_ID,AAA.WH_NAME,AAA.CUSTOMER_ID,AAA.CUSTOMER_NAME
                                LIMIT {0},{1}", (pageIndex == 1 ? 0 : (pageIndex - 1) * pageSize), pageSize, strWhere);
        }
        #endregion

        #region 波次箱号生成

        #region 包装箱
        /// <summary>
        /// 获取波次创建箱号包装采集数据SQL
        /// </summary>
        /// <param name="zoneIds"></param>
        public static string GetWaveContainerDetailPackSql(List<string> zoneIds)
        {
            // A null list leaves out the zone filter. Any non-null list, even an empty one, adds
            // it.
            string zoneSql = string.Empty;
            if (zoneIds != null)
            {
                // "{2}" is placed here as argument text. string.Format does not re-parse
                // arguments, so it survives as a placeholder for a second Format pass by the
                // caller. The list's contents are never read in this method.
                zoneSql = " AND L.ZONE_ID IN ({2})";
            }
            // Passing "{0}" and "{1}" as arguments re-emits them literally. The returned text
            // therefore still expects the caller to format in the wave id list, the LOC_USAGE_SC
            // value and, when zones apply, the zone id list. Only pick rows with a non-zero
            // PICKED_QTY are returned, and SCONTAINER_QTY starts at 0.
            return string.Format(@"SELECT T.CUSTOMER_ID, O.WAVE_ID,P.PICK_ID,P.PACK_ID,P.PICKED_QTY PICKED_QTY,0 AS SCONTAINER_QTY
                        FROM SHIPPING_ORDER O
                        INNER JOIN shipping_pick_detail P ON P.SHIPPING_ORDER_ID = O.SHIPPING_ORDER_ID
                        INNER JOIN Shipping_trade_partner T ON T.SHIPPING_ORDER_ID = O.SHIPPING_ORDER_ID
                        INNER JOIN LOCATION L ON L.LOC =P.LOC
                        WHERE O.WAVE_ID IN ({0}) AND L.LOC_USAGE_SC ={1} {2} AND P.PICKED_QTY != 0", "{0}","{1}", zoneSql);
        }
        #endregion

        #endregion

        #region 出库电子标签
        public static string GetPickDetailToEleLabelSql(bool IsPiecePick,bool IsSplit)
        {
            string strPickLoc = string.Empty;
            string strWhere = string.Empty;
            // Piece picking keeps the pick row's own location and restricts rows to PieceLoc
            // locations. IsSplit is read only on this branch.
            if (IsPiecePick)
            {
                strPickLoc = " ,spd.LOC";
                if (IsSplit)
                {
                    // IFNULL turns a null PICK_UDF7 into an empty string, so rows without the
                    // marker count as not split and land in the other branch.
                    strWhere = " AND l.LOC_USAGE_SC = 'PieceLoc' AND IFNULL(spd.PICK_UDF7,'') = 'DpsSplit' ";
                }
                else
                {
                    strWhere = " AND l.LOC_USAGE_SC = 'PieceLoc' AND IFNULL(spd.PICK_UDF7,'') != 'DpsSplit'  ";
                }
            }
            else
            {
                // For case picking, LOC comes from the first matching sku_replenishment row. The
                // trailing "--" SQL comment is harmless only because the template puts a line
                // break right after {0}. Anything appended on that same line would be commented
                // out.
                strPickLoc = "  ,(SELECT l.LOC FROM sku_replenishment sr WHERE sr.OWNER_ID = spd.OWNER_ID AND sr.sku_id = spd.sku_id LIMIT 1) LOC -- 补货设置的货位";
                // Keeps case-location rows whose allocated quantity is below PACK_QTY of the
                // level-3 pack detail, i.e. less than one full pack at that level.
                strWhere = " AND l.LOC_USAGE_SC = 'CaseLoc' AND spd.ALLOCATED_QTY < pd.PACK_QTY ";
            }

            // Every variant needs order status 10, no carton box yet, and PICK_UDF10 not 'Y', with
            // null treated as 'N'. The pack_detail join, limited to PACK_LEVEL '3', supplies the
            // PACK_QTY used by the case branch. It also drops rows whose pack has no level-3
            // entry. IFNULL is not rewritten here, so the text assumes a MySQL-compatible
            // database.
            return string.Format(@" SELECT spd.WH_ID,spd.PICK_ID,spd.SHIPPING_ORDER_ID,spd.ORDER_LINE_ID,spd.ORDER_STATUS_SC,spd.OWNER_ID
                                                                ,spd.SKU_ID,spd.SKU_NAME,spd.ALLOCATED_QTY,spd.PICKED_QTY,spd.SHIPPED_QTY,spd.REVIEWED_QTY,spd.PACK_ID
                                                                ,spd.UOM_ID,spd.EA_UOM_ID,spd.PACK_QTY,spd.ALLOCATE_RULE_ID,spd.ALLOCATE_RULE_LINE_ID
                                                                {0}
                                                                ,spd.LPN_ID
                                                                ,spd.CASE_ID,spd.TO_LOC,spd.TO_LPN_ID,spd.TO_CASE_ID,spd.LOT,spd.KEY_LOT,spd.DROP_ID,spd.DOOR,spd.STOP
                                                                ,spd.ROUTE,spd.SEQ_NO,spd.PICKED_BY,spd.PICKED_DATE,spd.SHIPPED_BY,spd.SHIPPED_DATE,spd.PICK_UDF1,spd.PICK_UDF2
                                                                ,spd.PICK_UDF3
                                                                ,spd.PICK_UDF4,spd.PICK_UDF5,spd.PICK_UDF6,spd.PICK_UDF7,spd.PICK_UDF8
                                                                ,spd.PICK_UDF9,spd.PICK_UDF10,spd.CARTON_BOX,spd.CARTON_GROUP,spd.CARTON_TYPE,spd.EDI_SYNC_FLG
                                                                ,spd.CREATED_BY,spd.CREATED_DATE,spd.UPDATED_BY,spd.UPDATED_DATE,spd.IS_ASSIGN,spd.ASSIGN_BY,spd.ASSIGN_DATE
                                                                ,spd.SKU_OWNER_ID,spd.OPERATION_DEVICE_TYPE,spd.IS_SYNC_UPD,spd.IS_LOAD,spd.SOWING_QTY,spd.CASE_MARKING
                                                                ,spd.SOWING_BY,spd.SOWING_DATE
                                                            FROM shipping_pick_detail spd
                                                            INNER JOIN location l ON spd.LOC = l.LOC
                                                            INNER JOIN pack_detail pd ON pd.PACK_ID = spd.PACK_ID AND pd.PACK_LEVEL = '3'
                                                            WHERE spd.SHIPPING_ORDER_ID = @pOrderId {1}
                                                                AND spd.ORDER_STATUS_SC = 10 AND spd.CARTON_BOX IS NULL AND IFNULL(spd.PICK_UDF10,'N') != 'Y' ", strPickLoc, strWhere);

        }
        #endregion
    }
}
