/*
 * Builds SQL WHERE fragments as plain strings for replenishment and constraint queries. Every
 * fragment is a run of " AND ..." clauses, so the caller must append it after a condition already
 * present in its WHERE clause. A null or empty input yields "" and adds nothing. The list-driven
 * builders walk filter rows in LINE_ID order and turn each row's OPERATOR symbol into a comparison
 * on the table.field named by that row. The row's value passes through EscapeSqlLiteral, or
 * EscapeSqlLiteralList for IN lists. The sku_replenishment builders instead add fixed equality
 * clauses for whichever model fields are filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Model;
using Autofac;
using Newtonsoft;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Infrastructure;
using System.Xml.Serialization;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WebWork;
using AutoMapper;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {  

        /// <summary>
        /// Doubles backslashes, then single quotes, so the result can sit between single quotes as
        /// one literal: O'Brien becomes O''Brien and a\b becomes a\\b. Null returns null, which
        /// string interpolation renders as nothing, so a null filter value ends up compared against
        /// ''.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Escapes each item of a list whose items are already joined by the three characters ','.
        /// The caller wraps the result in ('...') to form an IN list. Example: A','O'K is split
        /// into A and O'K, escaped to A and O''K, and rejoined, giving IN ('A','O''K').
        /// </summary>
        private static string EscapeSqlLiteralList(string value)
        {
            // A null list passes straight through and renders as IN (''), matching only empty
            // strings.
            if (value == null)
            {
                return null;
            }
            // StringSplitOptions.None keeps empty items, so a trailing separator as in A',' yields
            // IN ('A','') rather than dropping the blank.
            return string.Join("','", value.Split(new[] { "','" }, StringSplitOptions.None).Select(EscapeSqlLiteral));
        }

        #region 补货逻辑

        /// <summary>
        /// Builds the SKU-side replenishment filter, one AND clause per row, using the row's own
        /// table and field names as the column and its value as a quoted literal.
        /// </summary>
        private string RenRepSkuFilterWhere(List<replenishment_sku_filter> repskuModelList)
        {
            if (repskuModelList == null || repskuModelList.Count == 0)
            {
                return "";
            }

            string sqlWhere = string.Empty;

            // Sorting by LINE_ID makes the clause order follow the configured line order. ToList
            // works on a copy, so the caller's list is left unsorted.
            foreach (replenishment_sku_filter repskuModel in repskuModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                // Operators other than the six below fall to default and add nothing, so an
                // unrecognised row silently widens the result instead of failing.
                switch (repskuModel.OPERATOR)
                {
                    case "==":
                        // Example: table LOCATION, field LOC, value A-01 gives " AND LOCATION.LOC
                        // = 'A-01' ".
                        sqlWhere += $@" AND {repskuModel.REPLENISHMENT_FILTER_TABLE}.{repskuModel.REPLENISHMENT_FILTER_FIELD} = '{EscapeSqlLiteral(repskuModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "<>":
                        sqlWhere += $@" AND {repskuModel.REPLENISHMENT_FILTER_TABLE}.{repskuModel.REPLENISHMENT_FILTER_FIELD} <> '{EscapeSqlLiteral(repskuModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "⊂":
                        // The escaped value is wrapped in % so LIKE matches it anywhere in the
                        // column. % and _ inside the value are not escaped, so they still act as
                        // wildcards.
                        sqlWhere += $@" AND {repskuModel.REPLENISHMENT_FILTER_TABLE}.{repskuModel.REPLENISHMENT_FILTER_FIELD} LIKE '%{EscapeSqlLiteral(repskuModel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;

                    case "⊄":
                        sqlWhere += $@" AND {repskuModel.REPLENISHMENT_FILTER_TABLE}.{repskuModel.REPLENISHMENT_FILTER_FIELD} NOT LIKE '%{EscapeSqlLiteral(repskuModel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;

                    case "≥":
                        // Even range comparisons use a quoted literal, so how a numeric or date
                        // column compares against it is left to the database's conversion rules.
                        sqlWhere += $@" AND {repskuModel.REPLENISHMENT_FILTER_TABLE}.{repskuModel.REPLENISHMENT_FILTER_FIELD} >= '{EscapeSqlLiteral(repskuModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "≤":
                        sqlWhere += $@" AND {repskuModel.REPLENISHMENT_FILTER_TABLE}.{repskuModel.REPLENISHMENT_FILTER_FIELD} <= '{EscapeSqlLiteral(repskuModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    default: break;
                }
            }

            return sqlWhere;
        }

        /// <summary>
        /// Builds the location-side replenishment filter with the same operator mapping and
        /// ordering as the SKU filter, reading table, field and value from
        /// replenishment_location_filter rows.
        /// </summary>
        private string RenRepLocFilterWhere(List<replenishment_location_filter> replocModelList)
        {
            if (replocModelList == null || replocModelList.Count == 0)
            {
                return "";
            }

            string sqlWhere = string.Empty;

            foreach (replenishment_location_filter replocModel in replocModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                switch (replocModel.OPERATOR)
                {
                    case "==":
                        sqlWhere += $@" AND {replocModel.REPLENISHMENT_FILTER_TABLE}.{replocModel.REPLENISHMENT_FILTER_FIELD} = '{EscapeSqlLiteral(replocModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "<>":
                        sqlWhere += $@" AND {replocModel.REPLENISHMENT_FILTER_TABLE}.{replocModel.REPLENISHMENT_FILTER_FIELD} <> '{EscapeSqlLiteral(replocModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "⊂":
                        sqlWhere += $@" AND {replocModel.REPLENISHMENT_FILTER_TABLE}.{replocModel.REPLENISHMENT_FILTER_FIELD} LIKE '%{EscapeSqlLiteral(replocModel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;

                    case "⊄":
                        sqlWhere += $@" AND {replocModel.REPLENISHMENT_FILTER_TABLE}.{replocModel.REPLENISHMENT_FILTER_FIELD} NOT LIKE '%{EscapeSqlLiteral(replocModel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;

                    case "≥":
                        sqlWhere += $@" AND {replocModel.REPLENISHMENT_FILTER_TABLE}.{replocModel.REPLENISHMENT_FILTER_FIELD} >= '{EscapeSqlLiteral(replocModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "≤":
                        sqlWhere += $@" AND {replocModel.REPLENISHMENT_FILTER_TABLE}.{replocModel.REPLENISHMENT_FILTER_FIELD} <= '{EscapeSqlLiteral(replocModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    default: break;
                }
            }

            return sqlWhere;
        }

        /// <summary>
        /// Filters REPLENISHMENT rows by the ownerId argument and the model's SKU_ID; the model's
        /// own OWNER_ID is not consulted here. Blank or whitespace values add no clause.
        /// </summary>
        private string RenSkuRepFromWhere(sku_replenishment skureplenishmentMode, string ownerId)
        {
            if (skureplenishmentMode == null)
            {
                return "";
            }

            // Starts with a single space, so a non-null model with nothing set returns " " rather
            // than "", while a null model returns "".
            string sqlWhere = @" ";
            if (!string.IsNullOrWhiteSpace(ownerId))
            {
                sqlWhere += $@" AND  REPLENISHMENT.OWNER_ID = '{EscapeSqlLiteral(ownerId)}' ";
            }
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.SKU_ID))
            {
                sqlWhere += $@" AND  REPLENISHMENT.SKU_ID = '{EscapeSqlLiteral(skureplenishmentMode.SKU_ID)}' ";
            }
            return sqlWhere;
        }


        /// <summary>
        /// Filters SKU_REPLENISHMENT by owner, SKU and line. Unlike the from and to builders, the
        /// owner comes from the model's OWNER_ID, not from the ownerId argument.
        /// </summary>
        private string RenSkuRepWhere(sku_replenishment skureplenishmentMode, string ownerId)
        {
            if (skureplenishmentMode == null)
            {
                return "";
            }

            string sqlWhere = @" ";
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.OWNER_ID))
            {
                sqlWhere += $@" AND  SKU_REPLENISHMENT.OWNER_ID = '{EscapeSqlLiteral(skureplenishmentMode.OWNER_ID)}' ";
            }
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.SKU_ID))
            {
                sqlWhere += $@" AND  SKU_REPLENISHMENT.SKU_ID = '{EscapeSqlLiteral(skureplenishmentMode.SKU_ID)}' ";
            }
            if (skureplenishmentMode.LINE_ID > 0)
            {
                sqlWhere += $@" AND  SKU_REPLENISHMENT.LINE_ID =  {skureplenishmentMode.LINE_ID} ";
            }
            return sqlWhere;
        }


        /// <summary>
        /// Builds the target-side condition over three aliases that the calling query must join:
        /// VINV_LOT_LOC_LPN_CASE for owner and SKU, LOCATION for usage, group and location code,
        /// and SKU_REPLENISHMENT for the line.
        /// </summary>
        private string RenSkuRepToWhere(sku_replenishment skureplenishmentMode, string ownerId)
        {
            if (skureplenishmentMode == null)
            {
                return "";
            }

            string sqlWhere = @" ";
            if (!string.IsNullOrWhiteSpace(ownerId))
            {
                sqlWhere += $@" AND  VINV_LOT_LOC_LPN_CASE.OWNER_ID = '{EscapeSqlLiteral(ownerId)}' ";
            }
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.SKU_ID))
            {
                sqlWhere += $@" AND  VINV_LOT_LOC_LPN_CASE.SKU_ID = '{EscapeSqlLiteral(skureplenishmentMode.SKU_ID)}' ";
            }

            // The model's TO_LOC_USAGE is matched against LOCATION.LOC_USAGE_SC, so only locations
            // of the requested usage are considered.
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.TO_LOC_USAGE))
            {
                sqlWhere += $@" AND  LOCATION.LOC_USAGE_SC = '{EscapeSqlLiteral(skureplenishmentMode.TO_LOC_USAGE)}' ";
            }
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.LOC_GROUP))
            {
                sqlWhere += $@" AND  LOCATION.LOC_GROUP = '{EscapeSqlLiteral(skureplenishmentMode.LOC_GROUP)}' ";
            }
            if (!string.IsNullOrWhiteSpace(skureplenishmentMode.LOC))
            {
                sqlWhere += $@" AND  LOCATION.LOC = '{EscapeSqlLiteral(skureplenishmentMode.LOC)}' ";
            }
            // Same rule as in RenSkuRepWhere: only a positive LINE_ID narrows to one
            // SKU_REPLENISHMENT line.
            if (skureplenishmentMode.LINE_ID > 0)
            {
                sqlWhere += $@" AND  SKU_REPLENISHMENT.LINE_ID =  {skureplenishmentMode.LINE_ID} ";
            }
            return sqlWhere;
        }

        /// <summary>
        /// 补货单条件
        /// </summary>
        private string RenRepOrderFilterWhere(List<replenishment_order_filter> reporderModelList)
        {
            // Besides the six shared operators, order filters support IN and NOT IN lists and
            // relative date tests. The date tests compare a *_DATE column with today's date on the
            // application server.
            if (reporderModelList == null || reporderModelList.Count == 0)
            {
                return "";
            }

            string sqlWhere = string.Empty;

            foreach (replenishment_order_filter reporderModel in reporderModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                switch (reporderModel.OPERATOR)
                {
                    case "==":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} = '{EscapeSqlLiteral(reporderModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "<>":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} <> '{EscapeSqlLiteral(reporderModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "⊂":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} LIKE '%{EscapeSqlLiteral(reporderModel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;

                    case "⊄":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} NOT LIKE '%{EscapeSqlLiteral(reporderModel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;

                    case "≥":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} >= '{EscapeSqlLiteral(reporderModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;

                    case "≤":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} <= '{EscapeSqlLiteral(reporderModel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    // REPLENISHMENT_FILTER_VALUE must already hold the items joined by ','. For
                    // example, a value of A','B yields IN ('A','B').
                    case "IN":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} IN ('{EscapeSqlLiteralList(reporderModel.REPLENISHMENT_FILTER_VALUE)}') ";
                        break;
                    case "NOTIN":
                        sqlWhere += $@" AND {reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD} NOT IN ('{EscapeSqlLiteralList(reporderModel.REPLENISHMENT_FILTER_VALUE)}') ";
                        break;
                    // MySQL-style DATEDIFF(col, today) counts days from today to col, negative for
                    // past dates. With value 7 the test is < -7, keeping rows dated more than 7
                    // days before today.
                    case "sdiff":
                        {
                            // Date operators apply only to fields whose name contains _DATE. Other
                            // fields add no clause.
                            if (reporderModel.REPLENISHMENT_FILTER_FIELD.Contains("_DATE"))
                            {
                                decimal value;
                                // A value that does not parse as a number drops the clause rather
                                // than emitting invalid SQL.
                                if (decimal.TryParse(reporderModel.REPLENISHMENT_FILTER_VALUE, out value))
                                {
                                    // Today is formatted as yyyy-MM-dd, so DATEDIFF works on whole
                                    // calendar days and ignores the current time.
                                    sqlWhere += $@" AND DATEDIFF({reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD},'{DateTime.Now.ToString("yyyy-MM-dd")}') < {value * Decimal.MinusOne}";
                                }
                            }
                        }
                        break;
                    // With value 3 the test is DATEDIFF > 3, keeping rows dated more than 3 days
                    // after today.
                    case "ediff":
                        {
                            if (reporderModel.REPLENISHMENT_FILTER_FIELD.Contains("_DATE"))
                            {
                                decimal value;
                                if (decimal.TryParse(reporderModel.REPLENISHMENT_FILTER_VALUE, out value))
                                {
                                    sqlWhere += $@" AND DATEDIFF({reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD},'{DateTime.Now.ToString("yyyy-MM-dd")}') > {value}";
                                }
                            }
                        }
                        break;
                    // Keeps rows dated exactly value days after today. A value of 0 matches today.
                    case "plus":
                        {
                            if (reporderModel.REPLENISHMENT_FILTER_FIELD.Contains("_DATE"))
                            {
                                decimal value;
                                if (decimal.TryParse(reporderModel.REPLENISHMENT_FILTER_VALUE, out value))
                                {
                                    sqlWhere += $@" AND DATEDIFF({reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD},'{DateTime.Now.ToString("yyyy-MM-dd")}') = {value}";
                                }
                            }
                        }
                        break;
                    // The value is negated, so 2 gives DATEDIFF = -2 and keeps rows dated exactly
                    // two days before today.
                    case "reduce":
                        {
                            if (reporderModel.REPLENISHMENT_FILTER_FIELD.Contains("_DATE"))
                            {
                                decimal value;
                                if (decimal.TryParse(reporderModel.REPLENISHMENT_FILTER_VALUE, out value))
                                {
                                    sqlWhere += $@" AND DATEDIFF({reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD},'{DateTime.Now.ToString("yyyy-MM-dd")}') = {value * Decimal.MinusOne}";
                                }
                            }
                        }
                        break;
                    // TIMESTAMPDIFF(MINUTE, col, now) is positive when col lies in the past. With
                    // value 30, rows stamped within the last 30 minutes pass, and so do future
                    // timestamps, whose difference is negative.
                    case "infewminute":
                        {
                            if (reporderModel.REPLENISHMENT_FILTER_FIELD.Contains("_DATE"))
                            {
                                decimal value;
                                if (decimal.TryParse(reporderModel.REPLENISHMENT_FILTER_VALUE, out value))
                                {
                                    // Unlike the day-based cases, the current time is included to
                                    // the second so that the minute difference is exact.
                                    sqlWhere += $@" AND TIMESTAMPDIFF(MINUTE,{reporderModel.REPLENISHMENT_FILTER_TABLE}.{reporderModel.REPLENISHMENT_FILTER_FIELD},'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}') <= {value}";
                                }
                            }
                        }
                        break;
                    default: break;
                }
            }

            return sqlWhere;
        }

        #endregion

        #region 约束条件逻辑

        /// <summary>
        /// Builds the constraint condition from constraints_detail rows, using TABLE_NAME_SC and
        /// TABLE_FIELD as the column and VALUE as the literal. It supports the same six operators
        /// as the replenishment filters, but no lists or date tests. Rows are applied in LINE_ID
        /// order.
        /// </summary>
        public string ConstraintsDetailFilterWhere(List<constraints_detail> condetailModelList)
        {
            if (condetailModelList == null || condetailModelList.Count == 0)
            {
                return "";
            }

            string sqlWhere = string.Empty;

            foreach (constraints_detail condetailModel in condetailModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                switch (condetailModel.OPERATOR)
                {
                    case "==":
                        sqlWhere += $@" AND {condetailModel.TABLE_NAME_SC}.{condetailModel.TABLE_FIELD} = '{EscapeSqlLiteral(condetailModel.VALUE)}' ";
                        break;

                    case "<>":
                        sqlWhere += $@" AND {condetailModel.TABLE_NAME_SC}.{condetailModel.TABLE_FIELD} <> '{EscapeSqlLiteral(condetailModel.VALUE)}' ";
                        break;

                    case "⊂":
                        sqlWhere += $@" AND {condetailModel.TABLE_NAME_SC}.{condetailModel.TABLE_FIELD} LIKE '%{EscapeSqlLiteral(condetailModel.VALUE)}%' ";
                        break;

                    case "⊄":
                        sqlWhere += $@" AND {condetailModel.TABLE_NAME_SC}.{condetailModel.TABLE_FIELD} NOT LIKE '%{EscapeSqlLiteral(condetailModel.VALUE)}%' ";
                        break;

                    case "≥":
                        sqlWhere += $@" AND {condetailModel.TABLE_NAME_SC}.{condetailModel.TABLE_FIELD} >= '{EscapeSqlLiteral(condetailModel.VALUE)}' ";
                        break;

                    case "≤":
                        sqlWhere += $@" AND {condetailModel.TABLE_NAME_SC}.{condetailModel.TABLE_FIELD} <= '{EscapeSqlLiteral(condetailModel.VALUE)}' ";
                        break;

                    // Any other operator, including IN or the date operators valid for order
                    // filters, adds no clause here.
                    default: break;
                }
            }

            return sqlWhere;
        }
        #endregion
    }
}
