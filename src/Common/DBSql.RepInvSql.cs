/*
 * Builds raw SQL text for inventory allocation, replenishment demand and replenishment-order
 * queries. Each method picks a template by name, fills it with string.Format from the caller's
 * values, and returns the text without running it. The DatabaseFacade is only used to detect the
 * provider. Depending on the provider, the method rewrites IFNULL to ISNULL for SQL Server or NVL
 * for Oracle, or picks a provider-specific template. Unknown names give an empty string. Caller
 * fragments are inserted verbatim, except the owner id in GetOutBoundSqlNew, whose single quotes
 * are doubled.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public partial class DBSql
    {
        /// <summary>
        /// /获取手动任务分配库存-异常任务拼接分配规则不重排版本
        /// </summary>
        /// <param name="SqlName"></param>
        /// <param name="Database"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <param name="whereSql"></param>
        /// <returns></returns>
        public static string GetOutBoundSqlNew(string SqlName, DatabaseFacade Database, string ownerId, List<string> skuIds, string whereSql)
        {
            // Doubling single quotes keeps an owner id inside its quoted literal, so O'Neil
            // becomes O''Neil. A null ownerId stays null, and string.Format renders null as empty
            // text, giving OWNER_ID=''.
            string safeOwnerId = ownerId?.Replace("'", "''");
            // All three templates compute AVAILABLE_QTY as INV_QTY minus ALLOCATED, PICKED,
            // PUTAWAY, TAKEUP and HOLD quantities, and keep only rows where it is above zero. For
            // example, 100-20-10-0-5-15 gives 50, so that row is kept. The @JOIN_TABLE@ marker is
            // returned untouched. whereSql is appended after the last condition, so it must be
            // empty or start with AND. The GetSqlIn result sits inside the template's own quotes
            // and parentheses. The WITHOUTSKU variant drops the SKU filter and takes whereSql as
            // {1}. The gray-box variant joins LOCATION on the LPN's PALLET_POSITION when it is
            // set, otherwise on the inventory LOC. It then inner-joins ZONE: rows without a pallet
            // position must not sit in the zone's VIRTUAL_LOC, while rows with one must sit in it,
            // unless the zone has no VIRTUAL_LOC. It has no VENDOR join or VENDOR_NAME column.
            switch (SqlName)
            {
                //手动任务分配
                case "GETMANUALALLOCATENEW": return string.Format(@"
                                            SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,
                                            LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22,
                                            LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID,VENDOR.VENDOR_NAME,LPN.PALLET_POSITION,ZONE.VIRTUAL_LOC,LOCATION.PASSAGE,LOT_ATTRIBUTE.FIRST_RECEIPT_DATE
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            INNER JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            LEFT JOIN V_AREA_DETAIL_DISTINCT AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN VENDOR ON VENDOR.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
                                            LEFT JOIN ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                                            @JOIN_TABLE@
                                            WHERE INV_LOT_LOC_LPN_CASE.INV_QTY > 0 AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}'AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{1}') AND INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                            {2} ", safeOwnerId, CommonMethod.GetSqlIn(skuIds), whereSql);
                //手动任务分配
                case "GETMANUALALLOCATEWITHOUTSKUNEW": return string.Format(@"
                                            SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,
                                            LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22,
                                            LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID,VENDOR.VENDOR_NAME,LPN.PALLET_POSITION,ZONE.VIRTUAL_LOC,LOCATION.PASSAGE,LOT_ATTRIBUTE.FIRST_RECEIPT_DATE
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            INNER JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            LEFT JOIN V_AREA_DETAIL_DISTINCT AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN VENDOR ON VENDOR.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
                                            LEFT JOIN ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                                            @JOIN_TABLE@
                                            WHERE INV_LOT_LOC_LPN_CASE.INV_QTY > 0 AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                            {1} ", safeOwnerId, whereSql);
                //灰箱分配
                case "GETGRAYBOXALLOCATENEW": return string.Format(@"
                                            SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,
                                            LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22,
                                            LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID,LPN.PALLET_POSITION,ZONE.VIRTUAL_LOC,LOCATION.PASSAGE,LOT_ATTRIBUTE.FIRST_RECEIPT_DATE
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            INNER JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = CASE WHEN(LPN.PALLET_POSITION IS NULL OR LPN.PALLET_POSITION = '') 
                                            THEN INV_LOT_LOC_LPN_CASE.LOC ELSE LPN.PALLET_POSITION END
                                            JOIN ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID AND CASE WHEN (LPN.PALLET_POSITION IS NULL OR LPN.PALLET_POSITION = '') THEN (INV_LOT_LOC_LPN_CASE.LOC != ZONE.VIRTUAL_LOC OR ZONE.VIRTUAL_LOC IS NULL) ELSE (INV_LOT_LOC_LPN_CASE.LOC = ZONE.VIRTUAL_LOC OR ZONE.VIRTUAL_LOC IS NULL) END 
                                            LEFT JOIN V_AREA_DETAIL_DISTINCT AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            @JOIN_TABLE@
                                            WHERE INV_LOT_LOC_LPN_CASE.INV_QTY > 0 AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}'AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{1}') AND INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                            {2} ", safeOwnerId, CommonMethod.GetSqlIn(skuIds), whereSql);
                // An unmatched SqlName returns an empty string rather than throwing, so callers
                // must check for empty text.
                default: return "";
            }
        }

        /// <summary>
        /// 获取补货需求
        /// </summary>
        /// <param name="SqlName"></param>
        /// <param name="Database"></param>
        /// <param name="repStatus"></param>
        /// <param name="Para"></param>
        /// <returns></returns>
        public static string GetRepInvSql(string SqlName, DatabaseFacade Database, List<string> repStatus ,params string[] Para)
        {
            // Only a null list is replaced. An empty list is passed through to GetSqlIn as it
            // stands.
            if (repStatus == null)
            {
                // Default replenishment statuses used when the caller gives none.
                repStatus = new List<string> { "10", "20", "30" };
            }
            // Stays empty when SqlName matches no case. The provider rewrite below then still
            // returns an empty string.
            string strQuery = String.Empty;
            // Names are matched exactly and case-sensitively, with no trimming, unlike the
            // STD/ORDER check in the other overload.
            switch (SqlName)
            {
                // The named template is formatted with Para first, then #REP_STATUS# is replaced
                // with the joined status list. If the template holds more {n} placeholders than
                // Para has items, string.Format throws FormatException. Extra Para items are
                // ignored.
                case "GET_REP_INV": strQuery = string.Format(geterpInvNew, Para).Replace("#REP_STATUS#", CommonMethod.GetSqlIn(repStatus)); break;
                // Same two-step fill as GET_REP_INV, using the multiple-SKU template.
                case "GET_REP_INV_MUTILPLE_SKU": strQuery = string.Format(geterpInvMutilpleSkuNew, Para).Replace("#REP_STATUS#", CommonMethod.GetSqlIn(repStatus)); break;
                // Same two-step fill, using the LPN template.
                case "GET_REP_INV_WITH_LPN": strQuery = string.Format(geterpInvWithLpn, Para).Replace("#REP_STATUS#", CommonMethod.GetSqlIn(repStatus)); break;
                // Same two-step fill, using the lot template.
                case "GET_REP_INV_LOT": strQuery = string.Format(getRepInvLotNew, Para).Replace("#REP_STATUS#", CommonMethod.GetSqlIn(repStatus)); break;

                // Same two-step fill, using the multiple-SKU lot template.
                case "GET_REP_INV_LOT_MUTILPLE_SKU": strQuery = string.Format(getRepInvLotMutilpleSkuNew, Para).Replace("#REP_STATUS#", CommonMethod.GetSqlIn(repStatus)); break;
                // Same two-step fill, using the tracking-fields template.
                case "GET_REP_INV_TRACKING_FIELDS": strQuery = string.Format(getRepInvTrackingFields, Para).Replace("#REP_STATUS#", CommonMethod.GetSqlIn(repStatus)); break;

                // This case skips the #REP_STATUS# replacement, so repStatus, including its
                // default, has no effect here.
                case "GET_REP_INV_ALL": strQuery = string.Format(RepInvAll, Para); break;
            }

            // The provider check runs after formatting, so IFNULL text inside Para values is
            // rewritten too. The rewrite is a plain substring replace across the whole query. Any
            // other provider, such as MySQL, keeps IFNULL as written.
            if (Database.IsSqlServer())
            {
                // SQL Server takes a two-argument ISNULL in place of IFNULL.
                strQuery = strQuery.Replace("IFNULL", "ISNULL");
            }
            else if (Database.IsOracle())
            {
                // Oracle's two-argument equivalent is NVL.
                strQuery = strQuery.Replace("IFNULL", "NVL");
            }

            // Returns SQL text only; the caller runs it against Database.
            return strQuery;
        }

        /// <summary>
        /// 新补货
        /// </summary>
        /// <param name="SqlName"></param>
        /// <param name="Database"></param>
        /// <param name="packQty"></param>
        /// <param name="Para"></param>
        /// <returns></returns>
        public static string GetRepInvSql(string SqlName, DatabaseFacade Database, decimal packQty = 1, params string[] Para)
        {
            // Empty unless a branch below assigns it. An unknown name or an unsupported provider
            // for INV_DPIECELOC returns an empty string.
            string strQuery = String.Empty;
            // STD and ORDER are matched after trimming and upper-casing, so " std " also selects
            // the std_order template. A null SqlName throws NullReferenceException here. Because
            // packQty comes before the params array, a caller must pass packQty explicitly before
            // any Para values.
            if (SqlName.Trim().ToUpper() == "STD" || SqlName.Trim().ToUpper() == "ORDER")
            {
                // Both STD and ORDER share one template. packQty is not applied here.
                strQuery = string.Format(std_order, Para);
            }
            else
            {

                // Past the STD/ORDER check, matching is exact and case-sensitive again.
                switch (SqlName)
                {
                    // This overload fills the older templates with Para only, and no repStatus
                    // substitution happens.
                    case "GET_REP_INV": strQuery = string.Format(geterpInv, Para); break;
                    case "GET_REP_INV_LOT": strQuery = string.Format(getRepInvLot, Para); break;
                    case "SKU_REPLENISHMENT": strQuery = string.Format(SkuReplenishment, Para); break;
                    case "REPLENISHMENT_QTY": strQuery = string.Format(ReplenismentQty, Para); break;
                    case "SKU_REPLENISHMENT_ORDER": strQuery = string.Format(SkuReplenishmentOrder, Para); break;
                    case "REPLENISHMENT_QTY_ORDER": strQuery = string.Format(ReplenishMentQtyOrder, Para); break;

                    // The NEW_ cases also replace #PACK_QTY# after formatting. packQty.ToString()
                    // follows the current culture, so 24 gives "24" and the default gives "1".
                    case "NEW_SKU_REPLENISHMENT": strQuery = string.Format(SkuReplenishmentNew, Para).Replace("#PACK_QTY#", packQty.ToString()); break;
                    case "NEW_REPLENISHMENT_QTY": strQuery = string.Format(ReplenismentQtyNew, Para).Replace("#PACK_QTY#", packQty.ToString()); break;
                    case "NEW_SKU_REPLENISHMENT_ORDER": strQuery = string.Format(SkuReplenishmentOrderNew, Para).Replace("#PACK_QTY#", packQty.ToString()); break;
                    case "NEW_REPLENISHMENT_QTY_ORDER": strQuery = string.Format(ReplenishMentQtyOrderNew, Para).Replace("#PACK_QTY#", packQty.ToString()); break;

                    // Stock-up order templates take Para only, and packQty is ignored.
                    case "SKU_REPLENISHMENT_STOCKUP_ORDER": strQuery = string.Format(SkuRepStockupOrder, Para); break;
                    case "REPLENISHMENT_QTY_STOCKUP_ORDER": strQuery = string.Format(RepStockupQtyOrder, Para); break;
                    // Location-group template, filled from Para only.
                    case "GETINVLOC_GROUP": strQuery = string.Format(GetinvLocGroup, Para); break;

                    // The only case whose template depends on the provider. Each dialect has its
                    // own text, and the provider check order decides which one is used.
                    case "INV_DPIECELOC":
                        {
                            // MySQL is tested first. SQL Server and Oracle follow, and any other
                            // provider leaves strQuery empty.
                            if (Database.IsMySql())
                            {
                                strQuery = string.Format(inv_DpieceMysql, Para);
                            }
                            else if (Database.IsSqlServer())
                            {
                                strQuery = string.Format(inv_DpieceSqlServer, Para);
                            }
                            else if (Database.IsOracle())
                            {
                                strQuery = string.Format(inv_DpieceOracle, Para);
                            }
                            // Leaves the switch with whichever dialect template was chosen, or
                            // empty text.
                            break;
                        }
                }
            }


            // Applied to every branch, including the dialect-specific INV_DPIECELOC text, so
            // IFNULL in those templates is also converted for SQL Server or Oracle.
            if (Database.IsSqlServer())
            {
                strQuery = strQuery.Replace("IFNULL", "ISNULL");
            }
            else if (Database.IsOracle())
            {
                strQuery = strQuery.Replace("IFNULL", "NVL");
            }

            // The caller runs the text. An empty result means no template matched.
            return strQuery;
        }

        /// <summary>
        /// 获取补货任务
        /// </summary>
        /// <param name="Database"></param>
        /// <param name="Para"></param>
        /// <returns></returns>
        public static string GetRepOrderSqlNew(DatabaseFacade Database, params string[] Para)
        {
            // Uses a fixed template instead of a name switch, so there is no empty-result case.
            string strQuery;
            // Totals open quantity per owner and SKU as ORDER_QTY minus PREALLOCATED, ALLOCATED,
            // PICKED and SHIPPED, counting only detail lines above zero. For example,
            // 100-0-30-20-10 gives 40. MIN picks one value for the non-grouped name, pack and
            // SKU-owner columns. PRIPRITY is the constant '50'. SKU_UDF and SHIPPING_TRADE_PARTNER
            // are joined but not selected, so {0} may filter on them. The inner joins drop orders
            // without a trade-partner row or a V_SKU_LIST match. Para[0] fills {0} and must be
            // empty or start with AND. An empty Para array throws FormatException.
            strQuery = string.Format(@"SELECT SHIPPING_ORDER_DETAIL.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID,MIN(SHIPPING_ORDER_DETAIL.SKU_NAME) AS SKU_NAME
                                    ,SUM(SHIPPING_ORDER_DETAIL.ORDER_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY-SHIPPING_ORDER_DETAIL.PICKED_QTY-SHIPPING_ORDER_DETAIL.SHIPPED_QTY) AS AVAILABLE_QTY 
                                    ,MIN(SKU.PACK_ID) AS PACK_ID,'50' AS PRIPRITY,MIN(SHIPPING_ORDER_DETAIL.SKU_OWNER_ID) AS SKU_OWNER_ID
                                    FROM SHIPPING_ORDER SHIPPING_ORDER                                   
                                    INNER JOIN SHIPPING_ORDER_DETAIL SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID 
                                    INNER JOIN V_SKU_LIST SKU ON SKU.OWNER_ID=SHIPPING_ORDER_DETAIL.SKU_OWNER_ID AND SKU.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                    LEFT JOIN SKU_UDF SKU_UDF ON SKU_UDF.OWNER_ID= SHIPPING_ORDER_DETAIL.SKU_OWNER_ID AND SKU_UDF.SKU_ID=SHIPPING_ORDER_DETAIL.SKU_ID
                                    INNER JOIN SHIPPING_TRADE_PARTNER SHIPPING_TRADE_PARTNER ON SHIPPING_TRADE_PARTNER.SHIPPING_ORDER_ID=SHIPPING_ORDER.SHIPPING_ORDER_ID                                   
                                    WHERE SHIPPING_ORDER_DETAIL.ORDER_QTY-SHIPPING_ORDER_DETAIL.PREALLOCATED_QTY-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY-SHIPPING_ORDER_DETAIL.PICKED_QTY-SHIPPING_ORDER_DETAIL.SHIPPED_QTY > 0  {0}
                                    GROUP BY SHIPPING_ORDER_DETAIL.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID
                                    ORDER BY SHIPPING_ORDER_DETAIL.OWNER_ID,SHIPPING_ORDER_DETAIL.SKU_ID ", Para);
            // The template has no IFNULL of its own, so this rewrite only affects IFNULL passed in
            // through Para.
            if (Database.IsSqlServer())
            {
                strQuery = strQuery.Replace("IFNULL", "ISNULL");
            }
            else if (Database.IsOracle())
            {
                strQuery = strQuery.Replace("IFNULL", "NVL");
            }
            // Rows come back ordered by owner then SKU, matching the grouping keys.
            return strQuery;
        }

    }
}
