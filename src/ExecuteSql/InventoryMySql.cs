/*
 * Runs MySQL-dialect inventory queries for expiry checks, shipment lookups and an inventory card
 * view. The three expiry searches and the shipment lookup build finished SQL text and pass it,
 * with no parameters, to the injected repository's SqlQuery, which maps result columns onto
 * vinventory or inv_lot_loc_lpn_case by name. The two card methods run nothing: they return format
 * templates with numbered placeholders for a caller to fill and execute. Wherever a query derives
 * available quantity, it is INV_QTY minus ALLOCATED, PICKED, PUTAWAY, HOLD and TAKEUP quantities.
 * The only shared state is the repository handed in at construction.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QM;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// Implements IInventorySql with MySQL functions such as str_to_date, date_add, IFNULL and
    /// UUID, so this SQL only runs against MySQL.
    /// </summary>
    public  class InventoryMySql : IInventorySql
    {
        /// <summary>
        /// The single repository every query method goes through; it is set once in the constructor
        /// and never replaced.
        /// </summary>
        CrudRepositoryBase _crud;

        /// <summary>
        /// Takes the repository from the caller; nothing here checks it for null, so a null
        /// repository fails only on the first query.
        /// </summary>
        public InventoryMySql(CrudRepositoryBase crud)
        {
            _crud = crud;
        }


        /// <summary>
        /// 根据日期查询过期商品
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public List<vinventory> SearchExipredByDate(DateTime date)
        {
            // The date is written with its time, but the '%Y-%m-%d' format reads only the date
            // part, so the match is by calendar day: a row whose EXPIRE_DATE is the day before the
            // given date is returned, one expiring that same day is not. Rows with no expiry date
            // or with AVAILABLE_QTY of zero or less are left out.
            return _crud.SqlQuery<vinventory>($"SELECT * FROM vinventory v WHERE v.EXPIRE_DATE IS NOT NULL AND v.AVAILABLE_QTY > 0 AND str_to_date(v.EXPIRE_DATE,'%Y-%m-%d') < str_to_date('{date.ToString("yyyy-MM-dd HH:mm:ss")}','%Y-%m-%d')", null);
        }


        /// <summary>
        /// 根据日期+保质期查询将要过期的商品
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date)
        {
            // Selects lots that expire soon but have not yet expired. The window starts at
            // midnight of the given date, and ends SHELF_LIFE_OT_DAYS days after the full
            // timestamp, time included. With 30 days, a lot that expired yesterday is excluded and
            // one expiring 29 days from now is included. Only sku_rule rows with a positive day
            // count qualify. The inner joins to sku and location drop stock that has no matching
            // row there, and PASSAGE falls back to 0. The outer WHERE recomputes available
            // quantity, for example 100 − 20 − 10 − 0 − 5 − 0 = 65, and keeps only positive
            // results.
            return _crud.SqlQuery<vinventory>($"SELECT inv_lot_loc_lpn_case.OWNER_ID AS OWNER_ID, inv_lot_loc_lpn_case.SKU_OWNER_ID AS SKU_OWNER_ID, inv_lot_loc_lpn_case.SKU_ID AS SKU_ID, sku.SKU_NAME AS SKU_NAME, sku.SKU_NAME2 AS SKU_NAME2, inv_lot_loc_lpn_case.LOT AS LOT, inv_lot_loc_lpn_case.KEY_LOT AS KEY_LOT, inv_lot_loc_lpn_case.LOC AS LOC, inv_lot_loc_lpn_case.LPN_ID AS LPN_ID, inv_lot_loc_lpn_case.CASE_ID AS CASE_ID, (((((inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY) - inv_lot_loc_lpn_case.PICKED_QTY) - inv_lot_loc_lpn_case.PUTAWAY_QTY) - inv_lot_loc_lpn_case.HOLD_QTY) - inv_lot_loc_lpn_case.TAKEUP_QTY) AS AVAILABLE_QTY, inv_lot_loc_lpn_case.INV_QTY AS INV_QTY, inv_lot_loc_lpn_case.ALLOCATED_QTY AS ALLOCATED_QTY, inv_lot_loc_lpn_case.PICKED_QTY AS PICKED_QTY, inv_lot_loc_lpn_case.PUTAWAY_QTY AS PUTAWAY_QTY, inv_lot_loc_lpn_case.HOLD_QTY AS HOLD_QTY, lot_attribute.RECEIPT_ID AS RECEIPT_ID, lot_attribute.RECEIPT_LINE_ID AS RECEIPT_LINE_ID, lot_attribute.SKU_PROPERTY AS SKU_PROPERTY, lot_attribute.EXTERNAL_LOT AS EXTERNAL_LOT, lot_attribute.PRODUCE_DATE AS PRODUCE_DATE, lot_attribute.EXPIRE_DATE AS EXPIRE_DATE, lot_attribute.LOT_ATTR01 AS LOT_ATTR01, lot_attribute.LOT_ATTR02 AS LOT_ATTR02, lot_attribute.LOT_ATTR03 AS LOT_ATTR03, lot_attribute.LOT_ATTR04 AS LOT_ATTR04, lot_attribute.LOT_ATTR05 AS LOT_ATTR05, lot_attribute.LOT_ATTR06 AS LOT_ATTR06, lot_attribute.LOT_ATTR07 AS LOT_ATTR07, lot_attribute.LOT_ATTR08 AS LOT_ATTR08, lot_attribute.LOT_ATTR09 AS LOT_ATTR09, lot_attribute.LOT_ATTR10 AS LOT_ATTR10, lot_attribute.LOT_ATTR11 AS LOT_ATTR11, lot_attribute.LOT_ATTR12 AS LOT_ATTR12, lot_attribute.LOT_ATTR13 AS LOT_ATTR13, lot_attribute.LOT_ATTR14 AS LOT_ATTR14, lot_attribute.LOT_ATTR15 AS LOT_ATTR15, lot_attribute.LOT_ATTR16 AS LOT_ATTR16, lot_attribute.LOT_ATTR17 AS LOT_ATTR17, lot_attribute.LOT_ATTR18 AS LOT_ATTR18, lot_attribute.LOT_ATTR19 AS LOT_ATTR19, lot_attribute.LOT_ATTR20 AS LOT_ATTR20, lot_attribute.LOT_ATTR21 AS LOT_ATTR21, lot_attribute.LOT_ATTR22 AS LOT_ATTR22, lot_attribute.LOT_ATTR23 AS LOT_ATTR23, lot_attribute.LOT_ATTR24 AS LOT_ATTR24, lot_attribute.LOT_ATTR25 AS LOT_ATTR25, lot_attribute.LOT_ATTR26 AS LOT_ATTR26, lot_attribute.LOT_ATTR27 AS LOT_ATTR27, lot_attribute.LOT_ATTR28 AS LOT_ATTR28, lot_attribute.LOT_ATTR29 AS LOT_ATTR29, lot_attribute.LOT_ATTR30 AS LOT_ATTR30, lot_attribute.FACTORY_CODE AS FACTORY_CODE, lot_attribute.STORAGE_LOCATION AS STORAGE_LOCATION, lot_attribute.RECEIPT_DATE AS RECEIPT_DATE, sku.PACK_ID AS PACK_ID, lpn.LPN_UDF1 AS LPN_UDF1, lpn.LPN_UDF2 AS LPN_UDF2, lpn.LPN_UDF3 AS LPN_UDF3, lpn.LPN_UDF4 AS LPN_UDF4, lpn.LPN_UDF5 AS LPN_UDF5, lpn.LPN_UDF6 AS LPN_UDF6, lpn.LPN_UDF7 AS LPN_UDF7, lpn.LPN_UDF8 AS LPN_UDF8, lpn.LPN_UDF9 AS LPN_UDF9, lpn.LPN_UDF10 AS LPN_UDF10, lpn.LPN_REMARK AS LPN_REMARK, lot_attribute.FIRST_RECEIPT_DATE AS FIRST_RECEIPT_DATE, location.ZONE_ID AS ZONE_ID, lpn.PALLET_POSITION AS PALLET_POSITION, zone.VIRTUAL_LOC AS VIRTUAL_LOC, IFNULL(location.PASSAGE, 0) AS PASSAGE FROM inv_lot_loc_lpn_case inv_lot_loc_lpn_case INNER JOIN sku ON sku.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID AND sku.SKU_ID = inv_lot_loc_lpn_case.SKU_ID LEFT JOIN lpn ON inv_lot_loc_lpn_case.LPN_ID = lpn.LPN_ID LEFT JOIN sku_rule ON sku_rule.OWNER_ID = inv_lot_loc_lpn_case.SKU_OWNER_ID AND sku_rule.SKU_ID = inv_lot_loc_lpn_case.SKU_ID INNER JOIN location ON location.LOC = inv_lot_loc_lpn_case.LOC LEFT JOIN zone ON zone.ZONE_ID = location.ZONE_ID INNER JOIN(SELECT l.* FROM lot_attribute l INNER JOIN sku_rule s on l.OWNER_ID = s.OWNER_ID AND l.SKU_ID = s.SKU_ID WHERE l.EXPIRE_DATE IS NOT NULL AND s.SHELF_LIFE_OT_DAYS IS NOT NULL AND s.SHELF_LIFE_OT_DAYS > 0 AND l.EXPIRE_DATE < date_add('{date.ToString("yyyy-MM-dd HH:mm:ss")}', interval s.SHELF_LIFE_OT_DAYS day)  AND l.EXPIRE_DATE >= str_to_date('{date.ToString("yyyy-MM-dd HH:mm:ss")}','%Y-%m-%d')) lot_attribute ON inv_lot_loc_lpn_case.LOT = lot_attribute.LOT WHERE inv_lot_loc_lpn_case.INV_QTY - inv_lot_loc_lpn_case.ALLOCATED_QTY - inv_lot_loc_lpn_case.PICKED_QTY - inv_lot_loc_lpn_case.PUTAWAY_QTY - inv_lot_loc_lpn_case.HOLD_QTY - inv_lot_loc_lpn_case.TAKEUP_QTY > 0 ", null);
        }

        /// <summary>
        /// 根据日期+保质期查询已过期及将要过期的商品
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date)
        {
            // Unlike the previous query there is no lower bound, so lots already past expiry are
            // returned as well as those inside the window. With SHELF_LIFE_OT_DAYS of 0, the
            // cutoff falls on the given date itself. The day count only has to be non-null, not
            // positive, and only rows with positive AVAILABLE_QTY are kept.
            return _crud.SqlQuery<vinventory>($"SELECT v.* FROM vinventory v INNER JOIN sku_rule s on v.OWNER_ID = s.OWNER_ID AND v.SKU_ID = s.SKU_ID WHERE v.EXPIRE_DATE IS NOT NULL AND s.SHELF_LIFE_OT_DAYS IS NOT NULL AND v.AVAILABLE_QTY > 0 AND str_to_date(v.EXPIRE_DATE,'%Y-%m-%d') < date_add('{date.ToString("yyyy-MM-dd HH:mm:ss")}', interval s.SHELF_LIFE_OT_DAYS day) ", null);
        }

   
        /// <summary>
        /// 根据发货单ID查询对应的所有库存数据
        /// </summary>
        /// <param name="shippingHistoryIds"></param>
        /// <returns></returns>
        public List<inv_lot_loc_lpn_case> GetInventoryByShippingIds(List<string> shippingHistoryIds)
        {
            // Each ID is made into a quoted literal: backslashes and single quotes are doubled, so
            // O'B becomes 'O''B'. A null ID comes through as an empty literal because string.Join
            // writes null elements as empty strings. A stock row matches on LOT, LOC, LPN_ID and
            // CASE_ID together, and appears once for each matching shipping detail row, so it can
            // repeat.
            return _crud.SqlQuery<inv_lot_loc_lpn_case>($"SELECT v.* FROM inv_lot_loc_lpn_case v INNER JOIN shipping_detail_history sdh ON v.LOT = sdh.LOT AND v.LOC = sdh.LOC AND v.LPN_ID = sdh.LPN_ID AND v.CASE_ID = sdh.CASE_ID WHERE sdh.SHIPPING_HISTORY_ID IN ('{string.Join("','", shippingHistoryIds.Select(id => id?.Replace("\\", "\\\\").Replace("'", "''")))}')", null);
        }

        /// <summary>
        /// Returns a template, not a result: {0} is the owner ID and sits inside quotes. {1} is
        /// appended to the inner WHERE before grouping. {3} and then {2} follow the outer WHERE 1=1
        /// and act on the grouped rows, so each needs its own leading AND or similar.
        /// </summary>
        public string GetInvCardMain()
        {
            // Quantities are summed per owner, SKU owner, SKU, location, receipt and LOT_ATTR15,
            // so one location can yield several rows. GUID is a fresh UUID with its dashes
            // stripped, giving new values on every run, so it cannot identify a row across calls.
            return @"SELECT * FROM (SELECT REPLACE(CONVERT(UUID() USING UTF8MB4),'-','') AS GUID,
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
        }

        /// <summary>
        /// Returns a per-stock-row template for drilling into one card row. {0}, {1} and {2} fill
        /// quoted owner ID, SKU ID and location, and {3} is appended to the WHERE.
        /// </summary>
        public string GetInvCardDetail()
        {
            // There is no GROUP BY here, so each inventory row comes back on its own. The filter
            // does not include SKU_OWNER_ID, RECEIPT_ID or LOT_ATTR15, so it returns rows from
            // every main-card group that shares the owner, SKU and location. FORCE INDEX (PRIMARY)
            // makes MySQL use each joined table's primary key for the joins.
            return @"SELECT REPLACE(CONVERT(UUID() USING UTF8MB4), '-', '') AS GUID,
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
        }
    }
}
