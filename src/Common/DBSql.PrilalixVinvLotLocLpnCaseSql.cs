/*
 * Builds a fixed MySQL SELECT text that returns one row per inv_lot_loc_lpn_case record, enriched
 * with lot, SKU, location, owner, vendor, pack, unit, pallet, receipt and zone data. The only
 * member is a static method that takes no input and returns the same string on every call. All
 * derived quantities, day counts and the warning bucket are worked out inside the query by the
 * database. The string has no WHERE, GROUP BY or ORDER BY, so as written it covers every stock
 * record that passes its inner joins.
 */
namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 全局方法：
    ///     存储过程 SQL
    ///     Or原生SQL
    /// </summary>
    public partial class DBSql
    {
        /// <summary>
        /// Returns raw SQL only and runs nothing. Stock rows with no matching lot_attribute, sku,
        /// sku_rule, location or owner row are dropped by the inner joins. The other tables are
        /// LEFT JOINed, so a missing vendor, pack, barcode, LPN, receipt or zone leaves NULL
        /// columns. Several sku_barcode rows, or several pack_detail rows at one level, would
        /// repeat a stock row. uuid() yields a new GUID for each row on each run, so GUID cannot
        /// identify a row across two executions.
        /// </summary>
        public static string GetPrilalixVinvLotLocLpnCaseSql()
        {
            // AVAILABLE_QTY subtracts ALLOCATED, PICKED, PUTAWAY, HOLD and TAKEUP from INV_QTY, so
            // 100-20-10-5-0-5 gives 60. A NULL in any of them makes the result NULL, and
            // TAKEUP_QTY is not returned as its own column. CASE_PACK_QTY takes the level-3 pack
            // quantity, with NULL or 0 mapped to 1, which avoids division by zero. INVENTORY_CASE
            // is INV_QTY divided by it, so 48 units at 12 per case give 4, and 48 with no pack row
            // give 48. The unit fields come from the level-1 pack row. INV_DAYS counts whole days
            // from RECEIPT_DATE up to the current timestamp, and is 0 when there is no receipt
            // date.
            return @"SELECT uuid() as GUID,
              `inv_lot_loc_lpn_case`.`OWNER_ID`      AS `OWNER_ID`,
              `owner`.`OWNER_NAME`                   AS `OWNER_NAME`,
              `inv_lot_loc_lpn_case`.`SKU_OWNER_ID`  AS `SKU_OWNER_ID`,
              `inv_lot_loc_lpn_case`.`SKU_ID`        AS `SKU_ID`,
              `sku`.`SKU_NAME`                       AS `SKU_NAME`,
              `sku`.`SKU_NAME2`                      AS `SKU_NAME2`,
              `inv_lot_loc_lpn_case`.`LOT`           AS `LOT`,
              `inv_lot_loc_lpn_case`.`KEY_LOT`       AS `KEY_LOT`,
              `inv_lot_loc_lpn_case`.`LOC`           AS `LOC`,
              `inv_lot_loc_lpn_case`.`LPN_ID`        AS `LPN_ID`,
              `inv_lot_loc_lpn_case`.`CASE_ID`       AS `CASE_ID`,
              (((((`inv_lot_loc_lpn_case`.`INV_QTY` - `inv_lot_loc_lpn_case`.`ALLOCATED_QTY`) - `inv_lot_loc_lpn_case`.`PICKED_QTY`) - `inv_lot_loc_lpn_case`.`PUTAWAY_QTY`) - `inv_lot_loc_lpn_case`.`HOLD_QTY`) - `inv_lot_loc_lpn_case`.`TAKEUP_QTY`) AS `AVAILABLE_QTY`,
              `inv_lot_loc_lpn_case`.`INV_QTY`       AS `INV_QTY`,
              `inv_lot_loc_lpn_case`.`ALLOCATED_QTY` AS `ALLOCATED_QTY`,
              `inv_lot_loc_lpn_case`.`PICKED_QTY`    AS `PICKED_QTY`,
              `inv_lot_loc_lpn_case`.`PUTAWAY_QTY`   AS `PUTAWAY_QTY`,
              `inv_lot_loc_lpn_case`.`HOLD_QTY`      AS `HOLD_QTY`,
              `lot_attribute`.`RECEIPT_ID`           AS `RECEIPT_ID`,
              `lot_attribute`.`RECEIPT_LINE_ID`      AS `RECEIPT_LINE_ID`,
              `lot_attribute`.`SKU_PROPERTY`         AS `SKU_PROPERTY`,
              `lot_attribute`.`EXTERNAL_LOT`         AS `EXTERNAL_LOT`,
              `lot_attribute`.`PRODUCE_DATE`         AS `PRODUCE_DATE`,
              `lot_attribute`.`EXPIRE_DATE`          AS `EXPIRE_DATE`,
              `lot_attribute`.`LOT_ATTR01`           AS `LOT_ATTR01`,
              `lot_attribute`.`LOT_ATTR02`           AS `LOT_ATTR02`,
              `lot_attribute`.`LOT_ATTR03`           AS `LOT_ATTR03`,
              `lot_attribute`.`LOT_ATTR04`           AS `LOT_ATTR04`,
              `lot_attribute`.`LOT_ATTR05`           AS `LOT_ATTR05`,
              `lot_attribute`.`LOT_ATTR06`           AS `LOT_ATTR06`,
              `lot_attribute`.`LOT_ATTR07`           AS `LOT_ATTR07`,
              `lot_attribute`.`LOT_ATTR08`           AS `LOT_ATTR08`,
              `lot_attribute`.`LOT_ATTR09`           AS `LOT_ATTR09`,
              `lot_attribute`.`LOT_ATTR10`           AS `LOT_ATTR10`,
              `lot_attribute`.`LOT_ATTR11`           AS `LOT_ATTR11`,
              `lot_attribute`.`LOT_ATTR12`           AS `LOT_ATTR12`,
              `lot_attribute`.`LOT_ATTR13`           AS `LOT_ATTR13`,
              `lot_attribute`.`LOT_ATTR14`           AS `LOT_ATTR14`,
              `lot_attribute`.`LOT_ATTR15`           AS `LOT_ATTR15`,
              `lot_attribute`.`LOT_ATTR16`           AS `LOT_ATTR16`,
              `lot_attribute`.`LOT_ATTR17`           AS `LOT_ATTR17`,
              `lot_attribute`.`LOT_ATTR18`           AS `LOT_ATTR18`,
              `lot_attribute`.`LOT_ATTR19`           AS `LOT_ATTR19`,
              `lot_attribute`.`LOT_ATTR20`           AS `LOT_ATTR20`,
              `lot_attribute`.`LOT_ATTR21`           AS `LOT_ATTR21`,
              `lot_attribute`.`LOT_ATTR22`           AS `LOT_ATTR22`,
              `lot_attribute`.`LOT_ATTR23`           AS `LOT_ATTR23`,
              `lot_attribute`.`LOT_ATTR24`           AS `LOT_ATTR24`,
              `lot_attribute`.`LOT_ATTR25`           AS `LOT_ATTR25`,
              `lot_attribute`.`LOT_ATTR26`           AS `LOT_ATTR26`,
              `lot_attribute`.`LOT_ATTR27`           AS `LOT_ATTR27`,
              `lot_attribute`.`LOT_ATTR28`           AS `LOT_ATTR28`,
              `lot_attribute`.`LOT_ATTR29`           AS `LOT_ATTR29`,
              `lot_attribute`.`LOT_ATTR30`           AS `LOT_ATTR30`,
              `lot_attribute`.`FACTORY_CODE`         AS `FACTORY_CODE`,
              `lot_attribute`.`STORAGE_LOCATION`     AS `STORAGE_LOCATION`,
              `lot_attribute`.`RECEIPT_DATE`         AS `RECEIPT_DATE`,
              `lot_attribute`.`VENDOR_ID`            AS `VENDOR_ID`,
              `lot_attribute`.`PACK_ID`              AS `PACK_ID`,
              `lot_attribute`.`LOT_SOURCE`           AS `LOT_SOURCE`,
              `vendor`.`VENDOR_NAME`                 AS `VENDOR_NAME`,
              `sku`.`SKU_CLASS_ID`                   AS `SKU_CLASS_ID`,
              `sku`.`NET_WGT`                        AS `NET_WGT`,
              `sku`.`SKU_STYLE`                      AS `SKU_STYLE`,
              `sku`.`SKU_SPEC`                       AS `SKU_SPEC`,
              CAST(IFNULL(`sku_rule`.`SHELF_LIFE_DAYS`,0) AS DECIMAL(9,0)) AS `SHELF_LIFE_DAYS`,
              CAST(IFNULL(`sku_rule`.`INV_WARNING_DAYS`,0) AS DECIMAL(9,0)) AS `INV_WARNING_DAYS`,
              CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0)) AS `INV_DAYS`,
              CAST((CASE WHEN (ISNULL(`lot_attribute`.`EXPIRE_DATE`) AND ISNULL(`lot_attribute`.`PRODUCE_DATE`)) THEN NULL ELSE (CASE WHEN (ISNULL(`lot_attribute`.`EXPIRE_DATE`) = 0) THEN (TIMESTAMPDIFF(DAY,DATE_FORMAT(NOW(),'%Y-%m-%d'),DATE_FORMAT(`lot_attribute`.`EXPIRE_DATE`,'%Y-%m-%d'))) WHEN (ISNULL(`lot_attribute`.`PRODUCE_DATE`) = 0) THEN (TIMESTAMPDIFF(DAY,DATE_FORMAT(NOW(),'%Y-%m-%d'),(DATE_FORMAT(`lot_attribute`.`PRODUCE_DATE`,'%Y-%m-%d') + INTERVAL IFNULL(`sku_rule`.`SHELF_LIFE_DAYS`,0) DAY))) ELSE NULL END) END) AS DECIMAL(9,0)) AS `EXPIRE_DAYS`,
              CAST((CASE WHEN (IFNULL(`pack_detail`.`PACK_QTY`,0) = 0) THEN 1 ELSE `pack_detail`.`PACK_QTY` END) AS DECIMAL(18,6)) AS `CASE_PACK_QTY`,
              (`inv_lot_loc_lpn_case`.`INV_QTY` / CAST((CASE WHEN (IFNULL(`pack_detail`.`PACK_QTY`,0) = 0) THEN 1 ELSE `pack_detail`.`PACK_QTY` END) AS DECIMAL(18,6))) AS `INVENTORY_CASE`,
              `sku_barcode`.`B_UDF1`                 AS `B_UDF1`,
              `sku_barcode`.`B_UDF2`                 AS `B_UDF2`,
              `location`.`ZONE_ID`                   AS `ZONE_ID`,
              `location`.`LOC_USAGE_SC`              AS `LOC_USAGE_SC`,
              CAST((CASE WHEN (ISNULL(`lot_attribute`.`EXPIRE_DATE`) AND ISNULL(`lot_attribute`.`PRODUCE_DATE`)) THEN NULL ELSE (CASE WHEN (ISNULL(`lot_attribute`.`PRODUCE_DATE`) = 0) THEN TIMESTAMPDIFF(DAY,DATE_FORMAT(`lot_attribute`.`PRODUCE_DATE`,'%Y-%m-%d'),DATE_FORMAT(NOW(),'%Y-%m-%d')) WHEN (ISNULL(`lot_attribute`.`EXPIRE_DATE`) = 0) THEN TIMESTAMPDIFF(DAY,(DATE_FORMAT(`lot_attribute`.`EXPIRE_DATE`,'%Y-%m-%d') + INTERVAL (-(1) * IFNULL(`sku_rule`.`SHELF_LIFE_DAYS`,0)) DAY),DATE_FORMAT(NOW(),'%Y-%m-%d')) ELSE NULL END) END) AS DECIMAL(9,0)) AS `SKU_AGE`,
              `location`.`STATUS`                    AS `LOC_STATUS`,
              CAST(IFNULL(`sku_rule`.`IMPENDING_DAYS`,0) AS DECIMAL(9,0)) AS `IMPENDING_DAYS`,
              `inv_lot_loc_lpn_case`.`WH_ID`         AS `WH_ID`,
              `eapd`.`UOM_ID`                        AS `UOM_ID`,
              `uom`.`UOM_NAME`                       AS `UOM_NAME`,
              `receipt`.`RECEIPT_TYPE_SC`            AS `RECEIPT_TYPE_SC`,
              `lpn`.`PALLET_POSITION`                AS `PALLET_POSITION`,
              `vendor`.`VENDOR_DESCRIPTION`          AS `VENDOR_DESCRIPTION`,
              `zone`.`ZONE_NAME`                     AS `ZONE_NAME`,
              `lot_attribute`.`FIRST_RECEIPT_DATE`   AS `FIRST_RECEIPT_DATE`,
              `inv_lot_loc_lpn_case`.`UPDATED_DATE`  AS `UPDATED_DATE`,
              CASE WHEN CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))<=90
               THEN 10
               WHEN  CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))>90
               AND  CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))<=180
               THEN 100
               WHEN  CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))>180
               AND  CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))<=365
               THEN 110
               ELSE 120
               END
               AS INV_WARNING_CODE
            FROM `inv_lot_loc_lpn_case`
                           JOIN `lot_attribute`
                             ON `lot_attribute`.`LOT` = `inv_lot_loc_lpn_case`.`LOT`
                          JOIN `sku`
                            ON `sku`.`OWNER_ID` = `inv_lot_loc_lpn_case`.`SKU_OWNER_ID`
                                 AND `sku`.`SKU_ID` = `inv_lot_loc_lpn_case`.`SKU_ID`
                         JOIN `sku_rule`
                           ON `sku_rule`.`OWNER_ID` = `inv_lot_loc_lpn_case`.`SKU_OWNER_ID`
                                AND `sku_rule`.`SKU_ID` = `inv_lot_loc_lpn_case`.`SKU_ID`
                        JOIN `location`
                          ON `location`.`LOC` = `inv_lot_loc_lpn_case`.`LOC`
                       LEFT JOIN `vendor`
                         ON `vendor`.`VENDOR_ID` = `lot_attribute`.`VENDOR_ID`
                      LEFT JOIN `pack_detail`
                        ON `lot_attribute`.`PACK_ID` = `pack_detail`.`PACK_ID`
                             AND `pack_detail`.`PACK_LEVEL` = 3
                     LEFT JOIN `sku_barcode`
                       ON `sku`.`OWNER_ID` = `sku_barcode`.`OWNER_ID`
                            AND `sku`.`SKU_ID` = `sku_barcode`.`SKU_ID`
                    LEFT JOIN `pack_detail` `eapd`
                      ON `lot_attribute`.`PACK_ID` = `eapd`.`PACK_ID`
                           AND `eapd`.`PACK_LEVEL` = 1
                   LEFT JOIN `uom`
                     ON `uom`.`UOM_ID` = `eapd`.`UOM_ID`
                  LEFT JOIN `lpn`
                    ON `lpn`.`LPN_ID` = `inv_lot_loc_lpn_case`.`LPN_ID`
                 JOIN `owner`
                   ON `owner`.`OWNER_ID` = `inv_lot_loc_lpn_case`.`OWNER_ID`
                LEFT JOIN `receipt`
                  ON `lot_attribute`.`RECEIPT_ID` = `receipt`.`RECEIPT_ID`
               LEFT JOIN `zone`
                 ON `location`.`ZONE_ID` = `zone`.`ZONE_ID`
            ";
        }
    }
}
