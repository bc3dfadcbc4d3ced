/*
 * Builds the SQL that selects usable inventory for wave stock-up, plus lot-attribute predicates
 * that match stock-up details. GetvinventoryStock draws a WHERE fragment from the wave template:
 * the location-usage list, the template's location filter rows and the zone list. It adds a fixed
 * SKU_PROPERTY condition and the caller's text, then an ORDER BY that combines the rotation rule
 * with a remaining-quantity and distance sort. It passes the result to DBSql.GetManualAllocate and
 * reads the rows through the unit of work's data context. SetLambdaQuery is separate from that
 * SQL: it narrows a lambda over shipping_stockup_detail to values found in shipping detail rows.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseType.ResultPage.Option;
using Quantum.FrameWorkCore.Common.Util;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.InteractionClass;
using SCM.WMS7.Service.WMS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 获取可用库存
        /// <summary>
        /// wavetemp is read without a null check, so it must be supplied. StrategyFirst matters
        /// only when it is exactly "Y" and the rotation rule produced SQL. invWhere is appended
        /// verbatim after the built conditions.
        /// </summary>
        public List<vinventory> GetvinventoryStock(string Ownerid, List<string> skuids, string rotationruleid, wave_template wavetemp, string StrategyFirst = "N", string invWhere = "")
        {
            // Starts empty and is later replaced by a full ORDER BY clause, so when the SQL is
            // handed on it always holds an ORDER BY.
            string RotationRule = "";//出库策略SQL
            string ShippingFilter = string.Empty;
            //1 分类过滤 库区
            if (!string.IsNullOrEmpty(wavetemp.WAVE_STOCKUP_SCOPE))
            {
                // Reached only for a non-empty scope, so Split yields at least one item and instr
                // is never empty below. An input like "A,,B" still produces an empty '' literal
                // for the middle item.
                List<string> LST = wavetemp.WAVE_STOCKUP_SCOPE.Split(',').ToList();
                string instr = string.Empty;
                for (int x = 0; x < LST.Count; x++)
                {
                    // Doubles embedded single quotes so each item becomes one quoted literal. For
                    // example, "PICK,BULK" builds "'PICK','BULK',", and the trailing comma is
                    // trimmed when the IN list is written.
                    instr += "'" + LST[x].Replace("'", "''") + "',";
                }
                if (!string.IsNullOrEmpty(instr))
                {
                    ShippingFilter += string.Format(@" AND LOCATION.LOC_USAGE_SC IN ({0}) ", instr.TrimEnd(','));
                }
            }
            //2 配置 库存filter
            var stockupfilter = _repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == wavetemp.WAVE_TEMPLATE_ID, true, false);
            // With no filter rows for this template, no extra condition is added.
            if (stockupfilter != null && stockupfilter.Count > 0)
            {
                // Each template filter row becomes a rule whose field is "TABLE.FIELD" and whose
                // order comes from LINE_ID. The group, logic, operator and value are passed
                // through unchanged to the rule builder.
                var filtersql = stockupfilter.Select(s => new RuleSetValue() { SortId = Convert.ToInt32(s.LINE_ID), FiledValue = s.WAVE_FILTER_TABLE + "." + s.WAVE_FILTER_FIELD, Group = s.WAVE_GROUP, Logic = s.WAVE_LOGIC, Op = s.OPERATOR, Val = s.WAVE_FILTER_VALUE }).ToList();
                var condition = QtRuleSet.BuildSqlWhereByRuleForDB(filtersql, null).ToString();
                ShippingFilter += string.Format(" AND {0} ", condition);
            }
            //3 分配库区过滤
            if (!string.IsNullOrEmpty(wavetemp.ALLOCATED_ZONE_ID))
            {
                // Same list building as the usage scope, but against LOCATION.ZONE_ID. Both IN
                // conditions are joined with AND, so a location must satisfy both when both are
                // set.
                List<string> LST = wavetemp.ALLOCATED_ZONE_ID.Split(',').ToList();
                string instr = string.Empty;
                for (int x = 0; x < LST.Count; x++)
                {
                    instr += "'" + LST[x].Replace("'", "''") + "',";
                }
                if (!string.IsNullOrEmpty(instr))
                {
                    ShippingFilter += string.Format(@" AND LOCATION.ZONE_ID IN ({0}) ", instr.TrimEnd(','));
                }
            }
            ShippingFilter += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";//占用状态的库存
            // Appended as raw text straight after the previous condition, so a non-empty value
            // must begin with its own connector such as " AND ".
            ShippingFilter += invWhere;
            //4按照出库策略排序
            if (!string.IsNullOrEmpty(rotationruleid))
            {
                // Only runs when a rule id is given. The generated text can still be empty, and
                // the empty check below handles that case.
                RotationRule = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(rotationruleid, _unity));
            }
            // Sorts by the quantity still free on each row, smallest first, then by
            // COORD_LOC_DIST, then by PK_LOGICAL_LOC. For example, INV 100 minus allocated 30,
            // picked 10, putaway 0, hold 5 and takeup 5 gives 50, which sorts before a row with 80
            // free.
            var sortSql = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)" +
                " ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";

            if(!string.IsNullOrEmpty(RotationRule))
            {
                // "Y" puts the free-quantity sort ahead of the rotation rule. Any other value lets
                // the rotation rule decide first and uses the quantity sort only to break ties.
                if (StrategyFirst == "Y")
                {
                    RotationRule = string.Format(" ORDER BY {0},{1}", sortSql, RotationRule);
                }
                else
                {
                    RotationRule = string.Format(" ORDER BY {0},{1}", RotationRule, sortSql);
                }
            }
            else
            {
                // Without rotation SQL, the quantity and distance sort is the whole ordering.
                RotationRule = string.Format(" ORDER BY {0} ", sortSql);
            }
            // The combined text begins with AND and ends with ORDER BY, so it works only when
            // placed after an existing WHERE condition in the built query.
            string sqldata = DBSql.GetManualAllocate(Ownerid, skuids, ShippingFilter + RotationRule);
            var waveinvdataDto = CommonMethod.GetDataObjectList<vinventory>(this._unitofWork.DataContext, sqldata);;
            return waveinvdataDto;
        }
        #endregion
        /// <summary>
        /// 备货的批属性过滤
        /// </summary>
        /// <param name="shipping_detail_list"></param>
        /// <param name="stockupLotAttr"></param>
        /// <param name="lambda"></param>
        private static void SetLambdaQuery(List<v_shipping_detail_list> shipping_detail_list, List<string> stockupLotAttr, DefaultLambdaExpression<SCM.WMS7.Model.Models.shipping_stockup_detail> lambda)
        {
            // A null or empty attribute list returns at once and leaves the lambda unchanged.
            if(stockupLotAttr == null || stockupLotAttr.Count < 1)
            {
                return;
            }
            // Names that match none of the branches are ignored. A name listed twice appends the
            // same condition twice.
            foreach (string val in stockupLotAttr)
            {
                if (val == "LPN_ID")
                {
                    // Distinct values are taken across all shipping detail rows, and a null value
                    // among them is kept as one entry. lotvals is never null, so the Count check
                    // only fails when shipping_detail_list is empty.
                    var lotvals = shipping_detail_list.Select(s => s.LPN_ID).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        // lotvals is declared inside each branch, so every appended expression
                        // captures its own list and not the one from a later loop iteration.
                        lambda.Append(n => lotvals.Contains(n.LPN_ID));
                    }
                }
                else if (val == "CASE_ID")
                {
                    var lotvals = shipping_detail_list.Select(s => s.CASE_ID).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.CASE_ID));
                    }
                }
                else if (val == "EXTERNAL_LOT")
                {
                    var lotvals = shipping_detail_list.Select(s => s.EXTERNAL_LOT).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.EXTERNAL_LOT));
                    }
                }
                else if (val == "LOT_ATTR01")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR01).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR01));
                    }
                }
                else if (val == "LOT_ATTR02")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR02).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR02));
                    }
                }
                else if (val == "LOT_ATTR03")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR03).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR03));
                    }
                }
                else if (val == "LOT_ATTR04")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR04).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR04));
                    }
                }
                else if (val == "LOT_ATTR05")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR05).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR05));
                    }
                }
                else if (val == "LOT_ATTR06")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR06).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR06));
                    }
                }
                else if (val == "LOT_ATTR07")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR07).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR07));
                    }
                }
                else if (val == "LOT_ATTR08")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR08).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR08));
                    }
                }
                else if (val == "LOT_ATTR09")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR09).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR09));
                    }
                }
                else if (val == "LOT_ATTR10")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR10).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR10));
                    }
                }
                else if (val == "LOT_ATTR11")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR11).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR11));
                    }
                }
                else if (val == "LOT_ATTR12")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR12).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR12));
                    }
                }
                else if (val == "LOT_ATTR13")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR13).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR13));
                    }
                }
                else if (val == "LOT_ATTR14")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR14).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR14));
                    }
                }
                else if (val == "LOT_ATTR15")
                {
                    var lotvals = shipping_detail_list.Select(s => s.LOT_ATTR15).Distinct().ToList();
                    if (lotvals != null && lotvals.Count > 0)
                    {
                        lambda.Append(n => lotvals.Contains(n.LOT_ATTR15));
                    }
                }
            }
        }
    }
}
