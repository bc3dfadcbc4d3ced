namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 基础SQL
    /// </summary>
    public class TelvovikSql
    {

        /// <summary>
        /// putaway策略查询sql
        /// </summary>
        public static string putawayStrategySerachSql = @"SELECT * FROM (SELECT a.AREA_ID,IFNULL(CAST(a.A_UDF1 AS DECIMAL(18,6)),0) AS AREA_RATIO,z.ZONE_ID,z.Z_UDF1,z.Z_UDF2,z.Z_UDF3,z.Z_UDF4,z.Z_UDF5,l.LOC,CASE WHEN IFNULL(l.LOC_ABC_SC,'') = '' THEN 'N' ELSE l.LOC_ABC_SC END LOC_ABC_SC,l.MAX_LPN_QTY,la.RECEIPT_ID,la.RECEIPT_LINE_ID,
            CEILING(SUM(illlc.INV_QTY/IF(pd.PACK_QTY = 0,1,pd.PACK_QTY))) INV_LPN_QTY,
            (l.MAX_LPN_QTY - CEILING(SUM(illlc.INV_QTY/IF(pd.PACK_QTY = 0,1,pd.PACK_QTY)))) AS LOC_SURPLUS_LPN_QTY
            FROM `AREA` AS a 
            JOIN area_detail AS ad ON a.AREA_ID = ad.AREA_ID 
            JOIN ZONE AS z ON ad.ZONE_ID = z.ZONE_ID 
            JOIN location AS l ON ad.ZONE_ID = l.ZONE_ID AND l.STATUS = 'OK'
            JOIN inv_lot_loc_lpn_case AS illlc ON illlc.LOC = l.LOC
            JOIN lot_attribute AS la ON la.LOT = illlc.LOT
            JOIN pack_detail AS pd ON pd.PACK_ID = la.PACK_ID AND pd.PACK_LEVEL = '4'
            WHERE illlc.OWNER_ID = '{0}' AND illlc.SKU_ID = '{1}' AND  illlc.INV_QTY > 0
            GROUP BY a.AREA_ID,a.A_UDF1,z.ZONE_ID,z.Z_UDF1,z.Z_UDF2,z.Z_UDF3,z.Z_UDF4,z.Z_UDF5,l.LOC,l.LOC_ABC_SC,l.MAX_LPN_QTY,la.RECEIPT_ID,la.RECEIPT_LINE_ID
            UNION ALL
            SELECT DISTINCT a.AREA_ID,IFNULL(CAST(a.A_UDF1 AS DECIMAL(18,6)),0) AS AREA_RATIO,z.ZONE_ID,z.Z_UDF1,z.Z_UDF2,z.Z_UDF3,z.Z_UDF4,z.Z_UDF5,l.LOC,CASE WHEN IFNULL(l.LOC_ABC_SC,'') = '' THEN 'N' ELSE l.LOC_ABC_SC END LOC_ABC_SC,l.MAX_LPN_QTY,'' AS RECEIPT_ID,0 AS RECEIPT_LINE_ID,
            0 INV_LPN_QTY,
            l.MAX_LPN_QTY AS LOC_SURPLUS_LPN_QTY
            FROM `AREA` AS a 
            JOIN area_detail AS ad ON a.AREA_ID = ad.AREA_ID 
            JOIN ZONE AS z ON ad.ZONE_ID = z.ZONE_ID 
            JOIN location AS l ON ad.ZONE_ID = l.ZONE_ID AND l.STATUS = 'OK'
            LEFT JOIN inv_lot_loc_lpn_case AS illlc ON illlc.LOC = l.LOC AND illlc.INV_QTY > 0
            WHERE illlc.INV_QTY IS NULL) AS A ORDER BY {2}";
    }
}
