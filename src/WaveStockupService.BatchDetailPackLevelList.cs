/*
 * Builds a pack-level summary of wave stock-up details for one or more waves. A WHERE fragment is
 * assembled from the search items and run as raw SQL through the unit of work's data context. The
 * returned rows are then rolled up twice in memory. The first roll-up turns quantities into cases,
 * weight and volume per pack-level key. The second totals them per pallet and customer and
 * expresses weight and volume as a share of the pallet limits. The final list goes to the handler
 * and is then paged with the same search parameters.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using TDS.Lib;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Applications.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Entity;
using SCM.WMS7.DTO;
using AutoMapper;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Query;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using Newtonsoft.Json.Linq;
using SCM.Contract.WMS7.Service.WaveStockup.IService;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 批次备货单
        /// <summary>
        /// Returns an empty list unless a WAVE_ID item is present; each result row covers one wave,
        /// location group, pick logical location, target LPN, customer, pallet-limit pair and
        /// release status.
        /// </summary>
        public List<VWaveStockupDetailQueryDTO> GetWaveStockupDetailPackLevelList2(SearchParameters seachParameters)
        {
            if (seachParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "WAVE_ID") != null)
            {
                // The WAVE_ID value is read as a string array, so even a single wave must arrive
                // as a one-element array; each id becomes a quoted entry of the IN list.
                var waveIds = seachParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "WAVE_ID").Value as string[];

                var sqlCondition = "";
                sqlCondition += $" AND shipping_order.WAVE_ID IN ('{string.Join("','", waveIds.Select(w => EscapeSqlLiteral(w)))}')";
                
                // Every TO_LPN_ID item is applied, so repeated items are ANDed together; methods
                // other than Equal, NotEqual, In and NotIn add nothing. For In and NotIn the value
                // must be a sequence of strings, e.g. ["L1","L2"] with NotIn gives "TO_LPN_ID NOT
                // IN ('L1','L2')".
                foreach (var item in seachParameters.QueryModel.Items.Where(f => f.Field == "TO_LPN_ID").ToArray())
                {
                    if (item.Method.IsIn(new[] { QueryMethod.Equal, QueryMethod.NotEqual }))
                    {
                        sqlCondition += string.Format(" AND shipping_stockup_detail.TO_LPN_ID {0}= '{1}'", item.Method == QueryMethod.NotEqual ? "!" : "", EscapeSqlLiteral(item.Value));
                    }
                    else if (item.Method.IsIn(new[] { QueryMethod.In, QueryMethod.NotIn }))
                    {
                        sqlCondition += $" AND shipping_stockup_detail.TO_LPN_ID {(item.Method == QueryMethod.NotIn ? "NOT" : "")} IN ('{string.Join("','", (item.Value as IEnumerable<string>).Select(v => EscapeSqlLiteral(v)))}')";
                    }
                }
                
                // CUSTOMER_ID items follow the same rules as TO_LPN_ID but filter on the trade
                // partner table.
                foreach (var item in seachParameters.QueryModel.Items.Where(f => f.Field == "CUSTOMER_ID").ToArray())
                {
                    if (item.Method.IsIn(new[] { QueryMethod.Equal, QueryMethod.NotEqual }))
                    {
                        sqlCondition += string.Format(" AND shipping_trade_partner.CUSTOMER_ID {0}= '{1}'", item.Method == QueryMethod.NotEqual ? "!" : "", EscapeSqlLiteral(item.Value));
                    }
                    else if (item.Method.IsIn(new[] { QueryMethod.In, QueryMethod.NotIn }))
                    {
                        sqlCondition += $" AND shipping_trade_partner.CUSTOMER_ID {(item.Method == QueryMethod.NotIn ? "NOT" : "")} IN ('{string.Join("','", (item.Value as IEnumerable<string>).Select(v => EscapeSqlLiteral(v)))}')";
                    }
                }
                // Only the first RELEASE_STATUS item is used, and it always becomes an equality
                // test whatever its Method is.
                var condition1 = seachParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "RELEASE_STATUS");
                if (condition1 != null)
                {
                    sqlCondition += $" AND shipping_stockup_detail.RELEASE_STATUS = '{EscapeSqlLiteral(condition1.Value)}'";
                }

                // The fragment is passed with the statement key and the data context to
                // DBSql.GetSqlByDB; the resulting SQL's rows are mapped into WaveStockupDetaiList
                // objects.
                string sql = DBSql.GetSqlByDB(this._unitofWork.DataContext, "waveStockupDetailPackLevelList", new[] { sqlCondition });

                List<WaveStockupDetaiList> query =
                    CommonMethod.GetDataObjectList<WaveStockupDetaiList>(this._unitofWork.DataContext, sql);

                if (query != null && query.Count > 0)
                {
                    // Cases are the summed STOCKUP_QTY divided by the converted P6_PACK_QTY.
                    // Weight and volume multiply those cases by PL_TARE and PL_VOLUME taken from
                    // the group's first row, using 0 when that value is null. For example,
                    // quantities 30 and 18 with a pack quantity converting to 12 give 4 cases, and
                    // a PL_TARE of 2.5 gives a weight of 10. TARE3 and VOLUME3 repeat the weight
                    // and volume, and STOCKUP_LNUM counts the rows in the group.
                    var result = query.GroupBy(v =>
                            new
                            {
                                v.WAVE_ID,
                                v.LOC_GROUP,
                                v.PK_LOGICAL_LOC,
                                v.TO_LPN_ID,
                                v.RELEASE_STATUS,
                                v.CUSTOMER_ID,
                                v.CUSTOMER_NAME,
                                v.PALLET_WEIGHT_LIMIT,
                                v.PALLET_VOLUME_LIMIT,
                                v.P3_PACK_QTY,
                                v.LENGTH,
                                v.WIDTH,
                                v.HEIGHT,
                                v.P6_PACK_QTY,
                                v.PICK_AREA,
                                v.PICK_MODE
                            })
                        .Select(g => new VWaveStockupDetailQueryDTO
                        {
                            WAVE_ID = g.Key.WAVE_ID,
                            LOC_GROUP = g.Key.LOC_GROUP,
                            PK_LOGICAL_LOC = g.Key.PK_LOGICAL_LOC,
                            TO_LPN_ID = g.Key.TO_LPN_ID,
                            RELEASE_STATUS = g.Key.RELEASE_STATUS,
                            RELEASE_STATUS_CODE = g.Key.RELEASE_STATUS,
                            CUSTOMER_ID = g.Key.CUSTOMER_ID,
                            CUSTOMER_NAME = g.Key.CUSTOMER_NAME,
                            STOCKUP_WGT =
                                Math.Round(
                                    g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) /
                                    CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) *
                                    (g.FirstOrDefault()?.PL_TARE ?? 0), 6),
                            STOCKUP_VOL =
                                Math.Round(
                                    g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) /
                                    CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) *
                                    (g.FirstOrDefault()?.PL_VOLUME ?? 0), 6),
                            STOCKUP_CASE =
                                Math.Round(
                                    g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) /
                                    CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY), 6),
                            STOCKUP_LNUM = g.Select(i => i.TO_LPN_ID).Count(),
                            PALLET_WEIGHT_LIMIT = g.Key.PALLET_WEIGHT_LIMIT,
                            PALLET_VOLUME_LIMIT = g.Key.PALLET_VOLUME_LIMIT,
                            PICK_AREA = g.Key.PICK_AREA,
                            PICK_MODE = g.Key.PICK_MODE,
                            LOC_CONVERGE = g.FirstOrDefault()?.LOC_CONVERGE ?? string.Empty,
                            IS_SAMPLED = g.FirstOrDefault()?.IS_SAMPLED ?? "N",
                            TARE3 = Math.Round(
                                g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) /
                                CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) *
                                (g.FirstOrDefault()?.PL_TARE ?? 0), 6),
                            VOLUME3 = Math.Round(
                                g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) /
                                CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) *
                                (g.FirstOrDefault()?.PL_VOLUME ?? 0), 6)
                        }).ToList();

                    // This key drops pack size, dimensions, pick area and pick mode, so pack-level
                    // rows of one pallet and customer are summed together. PK_LOGICAL_LOC still
                    // splits groups but is not copied to the output. PREC_WEIGHT and PREC_VOLUME
                    // divide the summed weight or volume by the converted pallet limit and
                    // multiply by 100. The result is rounded to two places and given a percent
                    // sign, e.g. 450 against 1000 gives "45.00%". Pick area and pick mode keep the
                    // lowest value in the group, and each row gets a new GUID on every call.
                    var result1 = result.GroupBy(v => new
                        {
                            v.WAVE_ID,
                            v.LOC_GROUP,
                            v.PK_LOGICAL_LOC,
                            v.TO_LPN_ID,
                            v.CUSTOMER_ID,
                            v.CUSTOMER_NAME,
                            v.PALLET_WEIGHT_LIMIT,
                            v.PALLET_VOLUME_LIMIT,
                            v.RELEASE_STATUS
                        })
                        .Select(g => new VWaveStockupDetailQueryDTO
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            WAVE_ID = g.Key.WAVE_ID,
                            LOC_GROUP = g.Key.LOC_GROUP,
                            TO_LPN_ID = g.Key.TO_LPN_ID,
                            RELEASE_STATUS = g.Key.RELEASE_STATUS,
                            RELEASE_STATUS_CODE = g.Key.RELEASE_STATUS,
                            CUSTOMER_ID = g.Key.CUSTOMER_ID,
                            CUSTOMER_NAME = g.Key.CUSTOMER_NAME,
                            STOCKUP_WGT = g.Sum(s => decimal.Parse(s.STOCKUP_WGT.ToString())),
                            STOCKUP_VOL = g.Sum(s => decimal.Parse(s.STOCKUP_VOL.ToString())),
                            STOCKUP_CASE = g.Sum(s => decimal.Parse(s.STOCKUP_CASE.ToString())),
                            STOCKUP_LNUM = g.Sum(s => decimal.Parse(s.STOCKUP_LNUM.ToString())),
                            PALLET_WEIGHT_LIMIT = g.Key.PALLET_WEIGHT_LIMIT,
                            PREC_WEIGHT = Math.Round(
                                              g.Sum(s => decimal.Parse(s.STOCKUP_WGT.ToString())) /
                                              CommonMethod.ConverPackQty(g.Key.PALLET_WEIGHT_LIMIT) * 100, 2)
                                          + "%",
                            PALLET_VOLUME_LIMIT = g.Key.PALLET_VOLUME_LIMIT,
                            PREC_VOLUME = Math.Round(
                                              g.Sum(s => decimal.Parse(s.STOCKUP_VOL.ToString())) /
                                              CommonMethod.ConverPackQty(g.Key.PALLET_VOLUME_LIMIT) * 100, 2)
                                          + "%",
                            PICK_AREA = g.Min(s => s.PICK_AREA),
                            PICK_MODE = g.Min(s => s.PICK_MODE),
                            LOC_CONVERGE = g.FirstOrDefault()?.LOC_CONVERGE,
                            IS_SAMPLED = g.FirstOrDefault()?.IS_SAMPLED ?? "N",
                            TARE3 = g.Sum(x => x.TARE3),
                            VOLUME3 = g.Sum(x => x.VOLUME3)
                        }).ToList();
                    // The handler processes the whole list before paging, so it sees every row,
                    // not only the requested page.
                    this._handler.Processing(result1);
                    return
                        Pagination<List<VWaveStockupDetailQueryDTO>>.PagingListData(seachParameters, result1);
                }
            }

            // Reached when there is no WAVE_ID item or the query returned no rows.
            return new List<VWaveStockupDetailQueryDTO>();
        }

        /// <summary>
        /// Doubles each backslash and single quote so the character is written literally inside a
        /// quoted SQL string, e.g. it's becomes it''s. A null value yields null, which the callers'
        /// formatting writes as an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return value?.ToString()?.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion
    }
}
