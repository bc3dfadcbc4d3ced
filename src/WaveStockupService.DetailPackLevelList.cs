/*
 * Builds a pallet-coverage stock-up summary for one or more waves. The wave ids from the search
 * filter become an escaped IN clause, which is spliced into a per-database SQL template. The
 * returned detail rows are totalled twice: first per pack level, turning quantities into cases,
 * weight and volume; then per wave, location group, pick location, target LPN, customer, pallet
 * limits and release status, adding coverage percentages against the pallet limits. The summary
 * rows go through the shared handler and are then paged with the same search parameters.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common.Exceptional;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.QuantumExecutor;
using SCM.WMS7.Contract.IService.Base;
using SCM.WMS7.DTO.Command.Allocation;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Entities;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 按托盘覆盖率+拣货位+波次标签
        /// </summary>
        public List<VWaveStockupDetailQueryDTO> GetWaveStockupDetailPackLevelList(SearchParameters seachParameters)
        {
            // Without a WAVE_ID filter nothing is queried and the method falls through to an empty
            // list, so the query never runs across all waves.
            if (seachParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "WAVE_ID") != null)
            {
                // The filter value is read as a string array; the lookup is repeated because the
                // first one only tested for presence.
                string[] waveIds = seachParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "WAVE_ID").Value as string[];

                // Each id has its backslashes doubled and its single quotes doubled before being
                // quoted, so O'B becomes 'O''B' in the IN list; a null id passes the
                // null-conditional as null and string.Join writes it as empty text.
                string where = $" AND shipping_order.WAVE_ID IN ('{string.Join("','", waveIds.Select(w => w?.Replace("\\", "\\\\").Replace("'", "''")))}')";

                // The where fragment is handed to DBSql.GetSqlByDB with the named template, which
                // picks the SQL text for the current data context.
                var sql = DBSql.GetSqlByDB(_unitofWork.DataContext, "waveStockupDetailPackLevelList", where);

                // Rows are materialised as WaveStockupDetaiList objects; all grouping below runs
                // in memory.
                var stockList = CommonMethod.GetDataObjectList<WaveStockupDetaiList>(_unitofWork.DataContext, sql);

                // A null or empty result also ends in the empty list rather than a page.
                if (stockList != null && stockList.Count > 0)
                {
                    // First pass, one row per pack level. Cases are the summed STOCKUP_QTY divided
                    // by the ConverPackQty value of P6_PACK_QTY. Weight and volume multiply cases
                    // by PL_TARE and PL_VOLUME of the group's first row, or by zero if that value
                    // is null; all are rounded to six places. Example: quantities 30 and 18 with a
                    // divisor of 12 give 4 cases, and a tare of 25 gives weight 100. TARE3 and
                    // VOLUME3 repeat weight and volume, and STOCKUP_LNUM counts the group's rows.
                    var res = stockList.GroupBy(v => new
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
                    }).Select(g => new VWaveStockupDetailQueryDTO
                    {
                        WAVE_ID = g.Key.WAVE_ID,
                        LOC_GROUP = g.Key.LOC_GROUP,
                        PK_LOGICAL_LOC = g.Key.PK_LOGICAL_LOC,
                        TO_LPN_ID = g.Key.TO_LPN_ID,
                        RELEASE_STATUS = g.Key.RELEASE_STATUS,
                        RELEASE_STATUS_CODE = g.Key.RELEASE_STATUS,
                        CUSTOMER_ID = g.Key.CUSTOMER_ID,
                        CUSTOMER_NAME = g.Key.CUSTOMER_NAME,
                        STOCKUP_WGT = Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) / CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) * (g.FirstOrDefault()?.PL_TARE ?? Decimal.Zero), 6),
                        STOCKUP_VOL = Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) / CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) * (g.FirstOrDefault()?.PL_VOLUME ?? Decimal.Zero), 6),
                        STOCKUP_CASE = Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) / CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY), 6),
                        STOCKUP_LNUM = g.Select(i => i.TO_LPN_ID).Count(),
                        PALLET_WEIGHT_LIMIT = g.Key.PALLET_WEIGHT_LIMIT,
                        PALLET_VOLUME_LIMIT = g.Key.PALLET_VOLUME_LIMIT,
                        PICK_AREA = g.Key.PICK_AREA,
                        PICK_MODE = g.Key.PICK_MODE,
                        LOC_CONVERGE = g.FirstOrDefault()?.LOC_CONVERGE ?? string.Empty,
                        IS_SAMPLED = g.FirstOrDefault()?.IS_SAMPLED ?? "N",
                        TARE3 = Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) / CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) * (g.FirstOrDefault()?.PL_TARE ?? Decimal.Zero), 6),
                        VOLUME3 = Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) / CommonMethod.ConverPackQty(g.Key.P6_PACK_QTY) * (g.FirstOrDefault()?.PL_VOLUME ?? Decimal.Zero), 6)
                    }).ToList();

                    // Second pass: rows differing only in pack size, dimensions, pick area or pick
                    // mode are summed together, keeping the smallest pick area and mode and the
                    // first row's LOC_CONVERGE and IS_SAMPLED. Coverage is total weight or volume
                    // over the ConverPackQty value of the pallet limit, times 100, rounded to two
                    // places with a percent sign, so weight 100 against a limit of 400 shows 25
                    // percent. GUID joins eight key fields with pipes.
                    var reslist = res.GroupBy(v => new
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
                    }).Select(g => new VWaveStockupDetailQueryDTO
                    {
                        GUID = String.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", g.Key.WAVE_ID, g.Key.LOC_GROUP, g.Key.PK_LOGICAL_LOC, g.Key.TO_LPN_ID, g.Key.CUSTOMER_ID,g.Key.PALLET_WEIGHT_LIMIT,g.Key.PALLET_VOLUME_LIMIT, g.Key.RELEASE_STATUS),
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
                        PREC_WEIGHT = (Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_WGT.ToString())) / CommonMethod.ConverPackQty(g.Key.PALLET_WEIGHT_LIMIT) * 100, 2)).ToString() + "%",
                        PALLET_VOLUME_LIMIT = g.Key.PALLET_VOLUME_LIMIT,
                        PREC_VOLUME = (Math.Round(g.Sum(s => decimal.Parse(s.STOCKUP_VOL.ToString())) / CommonMethod.ConverPackQty(g.Key.PALLET_VOLUME_LIMIT) * 100, 2)).ToString() + "%",
                        PICK_AREA = g.Min(s => s.PICK_AREA),
                        PICK_MODE = g.Min(s => s.PICK_MODE),
                        LOC_CONVERGE = g.FirstOrDefault()?.LOC_CONVERGE,
                        IS_SAMPLED = g.FirstOrDefault()?.IS_SAMPLED ?? "N",
                        TARE3 = g.Sum(x => x.TARE3),
                        VOLUME3 = g.Sum(x => x.VOLUME3)
                    }).ToList();

                    // The shared handler sees the summary rows before paging, so whatever it
                    // changes on them is what gets paged.
                    _handler.Processing(reslist);

                    // Paging reuses the search parameters that carried the wave filter.
                    return Pagination<List<VWaveStockupDetailQueryDTO>>.PagingListData(seachParameters, reslist);
                }
            }

            // Reached when there is no WAVE_ID filter or the query returned no rows.
            return new List<VWaveStockupDetailQueryDTO>();
        }
    }
}
