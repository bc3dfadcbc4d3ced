/*
 * Splits a wave's stockup detail lines into full-case and loose-piece parts, then packs the piece
 * lines into cartons by location group. SplitStockupCaseOrPiece works one customer at a time. It
 * sums quantities per owner, SKU and location and takes the remainder against the level-3 pack
 * quantity. Lines covering that remainder become PIECE, splitting off a new row where needed, and
 * the rest become CASE. All changes are committed once at the end. RecalculationScatteredStock
 * reads back the PIECE lines the split wrote, groups their locations, and passes each group to
 * StockupScatteredToLpn with a fresh LPN. Both methods do nothing unless the template's
 * IS_STOCKUP_SPLIT is "Y".
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.UnitOfEFWork;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Logging;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Composition;
using SCM.WMS7.DTO.Confg.WHConfiguration;
using SCM.WMS7.DTO.Enums;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.WorkProcess.Receiving;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Command;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Query;
using SCM.WMS7.Service.Report;
using SCM.WMS7.SystemConst;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Confg.Configuration;
using SCM.WMS7.DTO.Confg.Mode;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 集货管理
    /// </summary>
    /// <seealso cref="BaseService" />
    /// <seealso cref="IWaveStockupService" />
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// Orders are handled per customer, so quantities from different customers are never
        /// merged, even when they share a SKU and location.
        /// </summary>
        public void SplitStockupCaseOrPiece(wave_template wavetemp, List<string> orderIds)
        {
            // Divisor used in place of a pack quantity of zero, so that case never divides by zero
            // and every unit counts as whole.
            int splitUnit = 1;

            if (String.IsNullOrEmpty(wavetemp.IS_STOCKUP_SPLIT) || wavetemp.IS_STOCKUP_SPLIT != "Y")
            {
                return;
            }

            // Trade partners for all orders are loaded once and then filtered per customer in
            // memory.
            var shippingTradePartners = _repo.GetByQuery<shipping_trade_partner>(s => orderIds.Contains(s.SHIPPING_ORDER_ID), true);
            foreach (var cid in shippingTradePartners.Select(q => q.CUSTOMER_ID).Distinct().ToList())
            {
                //先绑定客戶，再处理箱出来
                var custOrderid = shippingTradePartners.Where(s => s.CUSTOMER_ID == cid).Select(q => q.SHIPPING_ORDER_ID).ToList();

                // Lines with RELEASE_STATUS "20" are left out of the split and keep their current
                // mode and carton.
                var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(s=> custOrderid.Contains(s.SHIPPING_ORDER_ID)&& s.RELEASE_STATUS!="20").ToList();
                if(stockupDetails==null || stockupDetails.Count<1){
                    continue; 
                }

                //合并订单货出
                List<shipping_stockup_detail> stockupDetailsTotal = stockupDetails.GroupBy(v => new { v.OWNER_ID, v.SKU_ID, v.LOC })
                        .Select(g => new shipping_stockup_detail() { OWNER_ID = g.Key.OWNER_ID, SKU_ID=g.Key.SKU_ID, LOC = g.Key.LOC, STOCKUP_QTY = g.Sum(s => decimal.Parse(s.STOCKUP_QTY.ToString())) })
                        .ToList();

                //取出其他的信息
                var owneris = stockupDetails.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuids = stockupDetails.Select(s => s.SKU_ID).Distinct().ToList();
                var skus = _repo.GetByQuery<sku>(s => owneris.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID), true).ToList();
                var skuRules= _repo.GetByQuery<sku_rule>(s=> owneris.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID), true).ToList();
                var packid = skus.Select(s => s.PACK_ID).Distinct().ToList();
                // Only the level "3" pack detail is read, and its PACK_QTY is treated as the case
                // size.
                var packdetails = _repo.GetByQuery<pack_detail>(q => packid.Contains(q.PACK_ID) && q.PACK_LEVEL == "3", true);

                // Each total is one owner, SKU and location summed across the customer's orders.
                // For example, lines of 5, 7 and 4 at one location give 16.
                foreach (var item in stockupDetailsTotal)
                {
                    var sku = skus.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).FirstOrDefault();
                    var skurule = skuRules.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).FirstOrDefault();
                    // With no sku, no level-3 pack or a null PACK_QTY, packqty is null. The lifted
                    // % then yields null, "remainder > 0" is false, and every line goes CASE.
                    decimal? packqty = packdetails.Where(s => s.PACK_ID == sku?.PACK_ID).FirstOrDefault()?.PACK_QTY;

                    // Loose pieces left after whole cases. For example, a total of 16 with a pack
                    // qty of 6 leaves 4.
                    decimal? remainder = item.STOCKUP_QTY % (packqty == 0 ? splitUnit : packqty);

                    var stockupDetailsOriginalList = stockupDetails.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID && s.LOC == item.LOC).ToList();
                    // SKUs flagged as bulk goods are never split and stay entirely CASE, whatever
                    // the remainder.
                    if (remainder > 0&& skurule?.IS_BULK_GOODS!="Y")
                    {
                        foreach (var stockupDetailsOriginal in stockupDetailsOriginalList)
                        {
                            if (stockupDetailsOriginal.STOCKUP_QTY > 0 && remainder > 0)
                            {
                                // A line holding no more than the remaining loose pieces turns
                                // wholly into PIECE with no new row, and its quantity comes off
                                // the remainder.
                                if (stockupDetailsOriginal.STOCKUP_QTY <= remainder)
                                {
                                    UpdateCasdStoctupDateil("PIECE", wavetemp.CARTON_ID, stockupDetailsOriginal);
                                    remainder = remainder - stockupDetailsOriginal.STOCKUP_QTY;
                                    continue;
                                }

                                decimal? remainderSon = stockupDetailsOriginal.STOCKUP_QTY % (packqty == 0 ? splitUnit : packqty);
                              
                                // The smaller of the line's loose part and what is still
                                // unassigned, so no more than the total remainder ever turns into
                                // pieces.
                                decimal? packqtyCount = remainder >= remainderSon ? remainderSon : remainder;
                              
                                if (packqtyCount > 0)
                                {
                                    // A JSON round trip copies every field of the original, so the
                                    // new PIECE row keeps its order, SKU, location and other data.
                                    shipping_stockup_detail shippingStockupDetailC =
                                           JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(stockupDetailsOriginal, false));


                                    decimal splitoriginalLineId = CommonMethod.GetDecValue(shippingStockupDetailC.ORDER_LINE_ID);
                                    shippingStockupDetailC.STOCKUP_MODE = "PIECE";
                                    shippingStockupDetailC.CARTON_ID = wavetemp.CARTON_ID;
                                    shippingStockupDetailC.STOCKUP_QTY = packqtyCount;


                                    // The copy gets a new LINE_ID from getstockupDetailLineid for
                                    // its order and the original's ORDER_LINE_ID, and is inserted
                                    // as an extra row.
                                    shippingStockupDetailC.LINE_ID = getstockupDetailLineid(shippingStockupDetailC.SHIPPING_ORDER_ID, splitoriginalLineId);
                                    _repo.Insert(shippingStockupDetailC);

                                    // The original keeps the rest as CASE. In the trace, 5 becomes
                                    // 1 CASE plus a new row of 4 PIECE, and the remainder drops to
                                    // 0.
                                    stockupDetailsOriginal.STOCKUP_QTY = stockupDetailsOriginal.STOCKUP_QTY - packqtyCount;

                                    UpdateCasdStoctupDateil("CASE", wavetemp.CARTON_ID, stockupDetailsOriginal);

                                }
                                else {

                                    // The line is an exact multiple of the pack, so it stays whole
                                    // as CASE and the remainder is unchanged.
                                    UpdateCasdStoctupDateil("CASE", wavetemp.CARTON_ID, stockupDetailsOriginal);
                                }
                                remainder = remainder - packqtyCount;
                            }
                            else {

                                // Reached for lines with zero quantity, or once the remainder is
                                // used up. In the trace, the 7 and 4 lines land here as CASE.
                                UpdateCasdStoctupDateil("CASE", wavetemp.CARTON_ID, stockupDetailsOriginal);
                            }
                        }

                    }
                    else {
                        // With no remainder, bulk goods or no pack quantity, every original line
                        // is marked CASE with the template carton.
                        foreach (var sd in stockupDetailsOriginalList)
                        {

                            UpdateCasdStoctupDateil("CASE", wavetemp.CARTON_ID, sd);

                        }
                    }
                }
            }

            // Updates and inserts from all customers are held until this single commit.
            _unitofWork.Commit(true);

        }

        /// <summary>
        /// Sets the mode and carton and registers the update, without committing; the caller
        /// commits.
        /// </summary>
        private void UpdateCasdStoctupDateil(string stMode, string carId, shipping_stockup_detail ls) {

            ls.STOCKUP_MODE = stMode;
            ls.CARTON_ID = carId;
            _repo.Update(ls);

        }

        /// <summary>
        /// Reads the PIECE lines written by SplitStockupCaseOrPiece, so it finds work only after
        /// that split has run.
        /// </summary>
        public void RecalculationScatteredStock(wave_template wavetemp, string waveId, List<string> orderIds)
        {

            if (String.IsNullOrEmpty(wavetemp.IS_STOCKUP_SPLIT) || wavetemp.IS_STOCKUP_SPLIT != "Y")
            {
                return;
            }

            // The template's carton supplies the weight and volume limits for every LPN built
            // below.
            if (string.IsNullOrEmpty(wavetemp.CARTON_ID) || wavetemp.CARTON_ID=="") {

                return; 
            }

            var carton = _repo.GetByID<carton>(wavetemp.CARTON_ID);


           // Only loose-piece lines are packed here; CASE lines and status "20" lines are skipped.
           var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID) && s.STOCKUP_MODE == "PIECE" && s.RELEASE_STATUS != "20")?.ToList();


            if (stockupDetails == null || stockupDetails.Count < 1)
            {
                return;
            }


            var stLocids = stockupDetails.Select(s => s.LOC).ToList();
            // Sorting by LOC keeps each group's location list in ascending order.
            var locList = _repo.GetByQuery<location>(s=> stLocids.Contains(s.LOC),true).OrderBy(s=>s.LOC).ToList();

            // Maps a location group to its locations. Locations with a blank LOC_GROUP all share
            // the key "StorageLoc".
            Dictionary<string, List<string>> locGroupDic = new Dictionary<string, List<string>>();
            foreach (var loc in locList)
            {
                if (!string.IsNullOrWhiteSpace(loc.LOC_GROUP))
                {
                    if (locGroupDic.ContainsKey(loc.LOC_GROUP))
                    {
                        locGroupDic[loc.LOC_GROUP].Add(loc.LOC);
                    }
                    else {
                        locGroupDic.Add(loc.LOC_GROUP,new List<string>() { loc.LOC });
                    }
                }
                else { 

                    var keyIs = "StorageLoc";
                    if (locGroupDic.ContainsKey(keyIs))
                    {
                        locGroupDic[keyIs].Add(loc.LOC);
                    }
                    else
                    {
                        locGroupDic.Add(keyIs, new List<string>() { loc.LOC });
                    }
                }


                
            }

            if (StringHelper.IsEmpty(locGroupDic))
            {
                return;
            }

            // Each group starts with one open LPN that has a newly generated number, the carton's
            // limits, zero weight and volume, and FULL "N". Its list goes to StockupScatteredToLpn
            // along with that group's lines.
            foreach (var item in locGroupDic)
            {

                List<StockupLPNArrange> stockupLPNArranges = new List<StockupLPNArrange>();
                StockupLPNArrange lpnArrange = new StockupLPNArrange();
                lpnArrange.WAVE_ID = waveId;
                lpnArrange.LOGICAL_LOC_PK = item.Key;
                // A number is drawn for every group, before the check for matching lines.
                lpnArrange.TO_LPN_ID = _genService.GenNextNumStr("LPN_ID", null);

                // Carton limits are converted with GetDecValue before being stored on the
                // arrangement.
                lpnArrange.LPN_WG_LIMIT = CommonMethod.GetDecValue(carton.WEIGHT_LIMIT);
                lpnArrange.LPN_VOL_LIMIT = CommonMethod.GetDecValue(carton.VOLUME_LIMIT);
                lpnArrange.LPN_VOL = decimal.Zero;
                lpnArrange.LPN_WGT = decimal.Zero;
                lpnArrange.FULL = "N";

                stockupLPNArranges.Add(lpnArrange);

                var stLocs = item.Value;
                // The group's PIECE lines are ordered by location before being packed.
                var shippingStockupDetail = stockupDetails.Where(d => stLocs.Contains(d.LOC)).OrderBy(o=>o.LOC).ToList();
                if (shippingStockupDetail != null && shippingStockupDetail.Count >= 1)
                { 
                    StockupScatteredToLpn(wavetemp, stockupLPNArranges, shippingStockupDetail);
                }
            }


        }
    }
}
