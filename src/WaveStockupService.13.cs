/*
 * Builds an extra SQL condition that narrows inventory rows to the lot attributes of a set of
 * shipping detail lines. For each attribute name in the configured list, RenInventoryWhere
 * collects that attribute's distinct values from the detail lines, escapes each one through
 * EscapeSqlValue and appends an AND ... IN (...) clause on LOT_ATTRIBUTE. The two date attributes
 * instead get a lower bound taken from the earliest date. The result is plain text that a caller
 * concatenates into its own query, so it relies on the caller having already opened a WHERE
 * clause.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.WebWork;
using Quantum.DataBase;
using Quantum.DataBase.Connection;
using SCM.Contract.ConvertValue;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.ViewModel;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 波次备货单模块
    /// </summary>
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 补货查询调拨单时库存条件（过滤共用）
        /// </summary>
        /// <param name="shipping_detail_list"></param>
        /// <param name="stockupLotAttr"></param>
        /// <returns></returns>
        private string RenInventoryWhere(List<v_shipping_detail_list> shipping_detail_list, List<string> stockupLotAttr)
        {
            // A null or empty attribute list returns an empty string, so callers can append the
            // result without checking it. A non-empty list whose names match no branch returns the
            // single space set below.
            if (stockupLotAttr == null || stockupLotAttr.Count < 1)
            {
                return "";
            }
            // Starting with a space and beginning every clause with " AND " keeps each appended
            // clause separated from whatever text the caller has before it.
            string sql = " ";
            // Names are matched by exact, case-sensitive comparison, and unknown names are
            // silently ignored. If a name appears twice, the same clause is appended twice, which
            // does not change the filter. shipping_detail_list must not be null once any name
            // matches, because the LINQ calls below would throw.
            foreach (var item in stockupLotAttr)
            {
                if (item == "LPN_ID")
                {
                    // Example: LPN_IDs "A", "A" and "B'C" reduce to the distinct values A and B'C,
                    // which escape to A and B''C. Join then gives A','B''C, producing " AND
                    // LOT_ATTRIBUTE.LPN_ID IN ('A','B''C') ". A null LPN_ID stays null through
                    // EscapeSqlValue, and string.Join writes it as an empty item, giving ''.
                    var lpn_list = shipping_detail_list.Select(s => s.LPN_ID).Distinct().Select(EscapeSqlValue).ToList();
                    string lpn_list_str = string.Join("','", lpn_list);
                    // The clause is skipped only when the joined text is whitespace, which happens
                    // when there is a single distinct value that is null, empty or blank. With two
                    // or more values the separator makes the text non-blank, so null together with
                    // "X" still yields IN ('','X').
                    if (!string.IsNullOrWhiteSpace(lpn_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LPN_ID IN ('{0}') ", lpn_list_str);
                    }
                }
                else if (item == "CASE_ID")
                {
                    // CASE_ID follows the same distinct, escape, join and IN pattern as LPN_ID,
                    // including how null values turn into '' items.
                    var case_list = shipping_detail_list.Select(s => s.CASE_ID).Distinct().Select(EscapeSqlValue).ToList();
                    string case_list_str = string.Join("','", case_list);
                    if (!string.IsNullOrWhiteSpace(case_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.CASE_ID IN ('{0}') ", case_list_str);
                    }
                }
                else if (item == "EXTERNAL_LOT")
                {
                    // EXTERNAL_LOT uses the same pattern, so inventory must carry one of the
                    // external lots found on the detail lines.
                    var ex_lot_list = shipping_detail_list.Select(s => s.EXTERNAL_LOT).Distinct().Select(EscapeSqlValue).ToList();
                    string external_lot_str = string.Join("','", ex_lot_list);
                    if (!string.IsNullOrWhiteSpace(external_lot_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.EXTERNAL_LOT IN ('{0}') ", external_lot_str);
                    }
                }
                else if (item == "PRODUCE_DATE")
                {
                    // Min over a nullable date ignores null entries and returns null when every
                    // entry is null, so an empty or all-null date column adds no clause instead of
                    // throwing. Taking the earliest date means stock produced on or after the
                    // oldest detail line's production date qualifies; for lines dated 2 March and
                    // 5 March, the bound is 2 March.
                    var produce_date_list = shipping_detail_list.Min(s => s.PRODUCE_DATE);
                    // DateTime.MinValue is treated as unset in the same way as null, so a default
                    // date never turns into a filter.
                    if (produce_date_list != null && produce_date_list != DateTime.MinValue)
                    {
                        // The date is written as a quoted string literal in the shown format, so
                        // the database has to convert it when comparing it against the
                        // PRODUCE_DATE column.
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.PRODUCE_DATE >= '{0}' ", produce_date_list.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }
                else if (item == "EXPIRE_DATE")
                {
                    // EXPIRE_DATE uses the same earliest-date rule, so inventory expiring on or
                    // after the soonest expiry among the detail lines qualifies.
                    var expire_date_list = shipping_detail_list.Min(s => s.EXPIRE_DATE);
                    if (expire_date_list != null && expire_date_list != DateTime.MinValue)
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.EXPIRE_DATE >= '{0}' ", expire_date_list.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }
                else if (item == "LOT_ATTR01")
                {
                    // LOT_ATTR01 through LOT_ATTR15 each repeat the LPN_ID pattern against their
                    // own LOT_ATTRIBUTE column. Adding another attribute means adding a branch of
                    // the same shape.
                    var lot_attr01_list = shipping_detail_list.Select(s => s.LOT_ATTR01).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr01_list_str = string.Join("','", lot_attr01_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr01_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR01 IN ('{0}') ", lot_attr01_list_str);
                    }
                }
                else if (item == "LOT_ATTR02")
                {
                    // LOT_ATTR02 follows the same rule, where a lone null or blank value drops the
                    // clause entirely instead of filtering on an empty string.
                    var lot_attr02_list = shipping_detail_list.Select(s => s.LOT_ATTR02).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr02_list_str = string.Join("','", lot_attr02_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr02_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR02 IN ('{0}') ", lot_attr02_list_str);
                    }
                }
                else if (item == "LOT_ATTR03")
                {
                    var lot_attr03_list = shipping_detail_list.Select(s => s.LOT_ATTR03).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr03_list_str = string.Join("','", lot_attr03_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr03_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR03 IN ('{0}') ", lot_attr03_list_str);
                    }
                }
                else if (item == "LOT_ATTR04")
                {
                    var lot_attr04_list = shipping_detail_list.Select(s => s.LOT_ATTR04).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr04_list_str = string.Join("','", lot_attr04_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr04_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR04 IN ('{0}') ", lot_attr04_list_str);
                    }
                }
                else if (item == "LOT_ATTR05")
                {
                    var lot_attr05_list = shipping_detail_list.Select(s => s.LOT_ATTR05).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr05_list_str = string.Join("','", lot_attr05_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr05_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR05 IN ('{0}') ", lot_attr05_list_str);
                    }
                }
                else if (item == "LOT_ATTR06")
                {
                    var lot_attr06_list = shipping_detail_list.Select(s => s.LOT_ATTR06).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr06_list_str = string.Join("','", lot_attr06_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr06_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR06 IN ('{0}') ", lot_attr06_list_str);
                    }
                }
                else if (item == "LOT_ATTR07")
                {
                    var lot_attr07_list = shipping_detail_list.Select(s => s.LOT_ATTR07).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr07_list_str = string.Join("','", lot_attr07_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr07_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR07 IN ('{0}') ", lot_attr07_list_str);
                    }
                }
                else if (item == "LOT_ATTR08")
                {
                    var lot_attr08_list = shipping_detail_list.Select(s => s.LOT_ATTR08).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr08_list_str = string.Join("','", lot_attr08_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr08_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR08 IN ('{0}') ", lot_attr08_list_str);
                    }
                }
                else if (item == "LOT_ATTR09")
                {
                    var lot_attr09_list = shipping_detail_list.Select(s => s.LOT_ATTR09).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr09_list_str = string.Join("','", lot_attr09_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr09_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR09 IN ('{0}') ", lot_attr09_list_str);
                    }
                }
                else if (item == "LOT_ATTR10")
                {
                    var lot_attr10_list = shipping_detail_list.Select(s => s.LOT_ATTR10).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr10_list_str = string.Join("','", lot_attr10_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr10_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR10 IN ('{0}') ", lot_attr10_list_str);
                    }
                }
                else if (item == "LOT_ATTR11")
                {
                    var lot_attr11_list = shipping_detail_list.Select(s => s.LOT_ATTR11).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr11_list_str = string.Join("','", lot_attr11_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr11_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR11 IN ('{0}') ", lot_attr11_list_str);
                    }
                }
                else if (item == "LOT_ATTR12")
                {
                    var lot_attr12_list = shipping_detail_list.Select(s => s.LOT_ATTR12).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr12_list_str = string.Join("','", lot_attr12_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr12_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR12 IN ('{0}') ", lot_attr12_list_str);
                    }
                }
                else if (item == "LOT_ATTR13")
                {
                    var lot_attr13_list = shipping_detail_list.Select(s => s.LOT_ATTR13).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr13_list_str = string.Join("','", lot_attr13_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr13_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR13 IN ('{0}') ", lot_attr13_list_str);
                    }
                }
                else if (item == "LOT_ATTR14")
                {
                    var lot_attr14_list = shipping_detail_list.Select(s => s.LOT_ATTR14).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr14_list_str = string.Join("','", lot_attr14_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr14_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR14 IN ('{0}') ", lot_attr14_list_str);
                    }
                }
                else if (item == "LOT_ATTR15")
                {
                    // LOT_ATTR15 is the last recognised name, and anything after it in the list
                    // falls through without effect.
                    var lot_attr15_list = shipping_detail_list.Select(s => s.LOT_ATTR15).Distinct().Select(EscapeSqlValue).ToList();
                    string lot_attr15_list_str = string.Join("','", lot_attr15_list);
                    if (!string.IsNullOrWhiteSpace(lot_attr15_list_str))
                    {
                        sql = sql + string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR15 IN ('{0}') ", lot_attr15_list_str);
                    }
                }
            }
            // The returned fragment holds one clause per recognised name that produced values, all
            // joined by AND. A detail row set therefore narrows inventory on every configured
            // attribute at once.
            return sql;
        }

        /// <summary>
        /// 转义拼入SQL字符串的值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // Null is returned unchanged so that string.Join renders it as an empty item instead
            // of Replace throwing on a null string.
            if (value == null)
            {
                return null;
            }
            // Each single quote is doubled, so O'Brien becomes O''Brien and is read back as one
            // quote inside the '...' literal. Doubling each backslash keeps it literal on
            // databases that treat a backslash as an escape character inside string literals.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
