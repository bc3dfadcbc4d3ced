/*
 * Sorts a batch of pick allocation lines by the usage of their location. Lines at storage
 * locations go as one group to RecStorageLocStockup. Each other line is packed onto customer
 * pallets held in an in-memory list of StockupPalletArrange records, measured by weight and volume
 * from its SKU's "3" and "6" pack details. When a line overflows the open pallet, the part that
 * fits stays on the line and that pallet is marked full. A new arrangement from
 * setStockupPalletArrange is appended, and the rest is inserted as a cloned line that the loop
 * keeps placing. Each original line is updated and the unit of work committed when its loop ends,
 * so load totals carry across lines through the shared pallet list.
 */
using AutoMapper;
using Quantum.CommonLib.Core.Helper;
using Quantum.FrameWork.Core.ControllerHelper;
using Quantum.FrameWork.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EntityBase;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 拣货分配库存

        /// <summary>
        /// Works on stockupPalletList in place: LPN_WEIGHT, LPN_VOLUME and FULL change on existing
        /// entries and new entries are appended, so the caller sees the updated pallets. The
        /// orderstock lines also get TO_LPN_ID and may get a reduced STOCKUP_QTY. Only pallets
        /// whose CUSTOMER_ID equals custId are picked as the open pallet by the query below.
        /// </summary>
        private void RecStockup(wave_template wavetemp, List<StockupPalletArrange> stockupPalletList, string custId, List<shipping_stockup_detail> orderstock)
        {
            // Divisor for the product of LENGTH, WIDTH and HEIGHT before it is compared with
            // PALLET_VOLUME_LIMIT; for example a 50 x 40 x 30 pack gives 60000 / 1000000 = 0.06.
            int his = 1000000;
            //拣货分配信息
            {
                // Distinct so each location is fetched once by GetByIDs even when several lines
                // share it.
                List<string> _LOC = orderstock.Select(s => s.LOC).Distinct().ToList();
                //库位主档信息
                List<location> _LocList = _repo.GetByIDs<location>(q => q.LOC, _LOC);
                // A line counts as storage only if its LOC has a location record whose
                // LOC_USAGE_SC is StorageLoc; lines whose LOC has no record fall into the
                // non-storage group.
                IEnumerable<location> _StorageLocList = _LocList.Where(s => s.LOC_USAGE_SC == LocUsageSC.StorageLoc.ToString());

                //存储区拣货分配信息
                List<shipping_stockup_detail> _StorageStockupDetailList = orderstock.Where(q => _StorageLocList.Select(s => s.LOC).Contains(q.LOC)).ToList();
                if (_StorageStockupDetailList != null && _StorageStockupDetailList.Count > 0)
                {
                    // Storage lines are passed as one list and are not touched by the pallet loop
                    // below.
                    RecStorageLocStockup(wavetemp, stockupPalletList, custId, _StorageStockupDetailList);
                }
                //非存储区拣货分配信息
                List<shipping_stockup_detail> _NotStorageStockupDetailList = orderstock.Where(q => !_StorageLocList.Select(s => s.LOC).Contains(q.LOC)).ToList();

                // Non-storage lines are processed in list order, so earlier lines fill pallets
                // first and later lines start from the loads they left.
                for (int s = 0; s < _NotStorageStockupDetailList.Count; s++)
                {
                    var updateStockupDeatil = _NotStorageStockupDetailList[s];
                    // Starting LINE_ID for clones split off this order line; each clone takes the
                    // current value and the counter then goes up by one, so clones of one line get
                    // consecutive ids.
                    decimal _maxLine = getstockupDetailLineid(updateStockupDeatil.SHIPPING_ORDER_ID, CommonMethod.GetDecValue(updateStockupDeatil.ORDER_LINE_ID));
                    // Each pass tries to place updateStockupDeatil on one open pallet. The loop
                    // ends on a break once the line is placed or cannot be, and runs again after a
                    // pallet is closed or the line is split into a clone.
                    while (true)
                    {
                        // SKU and pack details are fetched again on every pass because
                        // updateStockupDeatil may by then be a clone; the clone carries the same
                        // SKU_OWNER_ID and SKU_ID.
                        sku skum = CacheMethod.GetSku(updateStockupDeatil.SKU_OWNER_ID, updateStockupDeatil.SKU_ID, _unity);
                        pack_detail _PackDetail = CacheMethod.GetPackDetail(skum.PACK_ID, "3", _unity);
                        pack_detail _EAPackDetail = CacheMethod.GetPackDetail(skum.PACK_ID, "6", _unity);
                        // preCalCounte is the measure checked against the weight limits:
                        // STOCKUP_QTY divided by the "3" PACK_QTY and multiplied by the "6"
                        // PACK_QTY. For STOCKUP_QTY 24, "3" PACK_QTY 12 and "6" PACK_QTY 120 it is
                        // 2 x 120 = 240. A PACK_QTY of zero makes the division throw; a null
                        // STOCKUP_QTY makes both results null.
                        decimal? preCalCounte = (updateStockupDeatil.STOCKUP_QTY / _PackDetail.PACK_QTY) * _EAPackDetail.PACK_QTY;
                        decimal? preCalVolume = (updateStockupDeatil.STOCKUP_QTY / _PackDetail.PACK_QTY) * (_PackDetail.LENGTH * _PackDetail.WIDTH * _PackDetail.HEIGHT);
                        decimal _count = Convert.ToDecimal(his);
                        // preCal is the line's volume in the units of PALLET_VOLUME_LIMIT; with 24
                        // units, PACK_QTY 12 and 60000 per pack it is 2 x 60000 / 1000000 = 0.12,
                        // rounded to six decimals on the next line.
                        decimal? preCal = preCalVolume / _count;
                        preCal = Convert.ToDecimal(Math.Round(CommonMethod.GetDecValue(preCal), 6));
                        StockupPalletArrange stockupPallet = stockupPalletList.Where(s => s.CUSTOMER_ID == custId && s.FULL != "Y").FirstOrDefault();//第一个托剩余重量体积大于的
                        if (stockupPallet == null)
                        {
                            if (stockupPallet == null)
                            {
                                // With no open pallet for this customer, the first pallet in the
                                // list, whatever its customer, is the template for
                                // setStockupPalletArrange.
                                if (stockupPalletList.Count > 0)
                                {
                                    stockupPallet = stockupPalletList[0];
                                }
                            }
                            // stockupPallet is switched to the returned arrangement, which is also
                            // appended so later passes and lines can find it.
                            var neaKey = setStockupPalletArrange(stockupPallet);
                            stockupPalletList.Add(neaKey);
                            stockupPallet = neaKey;
                        }
                        // A pallet sitting exactly at a positive weight or volume limit is closed
                        // and replaced here, so the checks below start from a new arrangement. A
                        // limit of zero or less skips this test.
                        if ((stockupPallet.PALLET_WEIGHT_LIMIT > decimal.Zero && stockupPallet.LPN_WEIGHT == stockupPallet.PALLET_WEIGHT_LIMIT)
                            || (stockupPallet.PALLET_VOLUME_LIMIT > decimal.Zero && stockupPallet.LPN_VOLUME == stockupPallet.PALLET_VOLUME_LIMIT))
                        {
                            stockupPallet.FULL = "Y";
                            var neaKey = setStockupPalletArrange(stockupPallet);
                            stockupPalletList.Add(neaKey);
                            stockupPallet = neaKey;
                        }
                        // Empty-pallet path: both loads are zero and the whole line fits under
                        // both limits, so the loads are set rather than added. C# comparisons with
                        // a null operand are false, so a null preCalCounte or preCal skips this
                        // branch.
                        if (stockupPallet.LPN_WEIGHT == decimal.Zero //空托
                            && preCalCounte <= stockupPallet.PALLET_WEIGHT_LIMIT && stockupPallet.LPN_VOLUME == decimal.Zero //空托预计算重量小于限重、空托预计算体积小于限制体积
                            && preCal <= stockupPallet.PALLET_VOLUME_LIMIT)
                        {
                            stockupPallet.LPN_VOLUME = CommonMethod.GetDecValue(preCal);
                            stockupPallet.LPN_WEIGHT = CommonMethod.GetDecValue(preCalCounte);
                            updateStockupDeatil.TO_LPN_ID = stockupPallet.TO_LPN_ID;
                            // Reaching a limit exactly closes the pallet and appends a new
                            // arrangement without switching stockupPallet to it; later passes find
                            // it through the FirstOrDefault query only if its CUSTOMER_ID matches
                            // custId and FULL is not "Y".
                            if ((stockupPallet.PALLET_WEIGHT_LIMIT > decimal.Zero && preCalCounte == stockupPallet.PALLET_WEIGHT_LIMIT)
                            || (stockupPallet.PALLET_VOLUME_LIMIT > decimal.Zero && preCal == stockupPallet.PALLET_VOLUME_LIMIT))
                            {
                                stockupPallet.FULL = "Y";
                                var neaKey = setStockupPalletArrange(stockupPallet);
                                stockupPalletList.Add(neaKey);
                            }
                            // The line is placed whole, so its loop ends and the line is saved
                            // below.
                            break;
                        }
                        // General case: if the line fits beside the current load on both limits,
                        // it goes on whole. Example: load 300 and 0.5 plus a line of 240 and 0.12
                        // under limits 600 and 1.0 gives 540 and 0.62, and the pallet stays open.
                        if (stockupPallet.LPN_WEIGHT + preCalCounte <= stockupPallet.PALLET_WEIGHT_LIMIT && stockupPallet.LPN_VOLUME + preCal <= stockupPallet.PALLET_VOLUME_LIMIT)
                        {
                            stockupPallet.LPN_VOLUME = CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, preCal);
                            stockupPallet.LPN_WEIGHT = CommonMethod.GetDecPlus(stockupPallet.LPN_WEIGHT, preCalCounte);
                            updateStockupDeatil.TO_LPN_ID = stockupPallet.TO_LPN_ID;
                            if ((stockupPallet.PALLET_WEIGHT_LIMIT > decimal.Zero && stockupPallet.LPN_WEIGHT == stockupPallet.PALLET_WEIGHT_LIMIT)
                            || (stockupPallet.PALLET_VOLUME_LIMIT > decimal.Zero && stockupPallet.LPN_VOLUME == stockupPallet.PALLET_VOLUME_LIMIT))
                            {
                                stockupPallet.FULL = "Y";
                                var neaKey = setStockupPalletArrange(stockupPallet);
                                stockupPalletList.Add(neaKey);
                            }
                            break;
                        }
                        else if (!(stockupPallet.LPN_VOLUME + preCal > stockupPallet.PALLET_VOLUME_LIMIT //剩余体积小于商品体积
                            && stockupPallet.LPN_WEIGHT + preCalCounte < stockupPallet.PALLET_WEIGHT_LIMIT//剩余重量大于商品重量
                            ))
                        {
                            // The else-if above lets in a weight overflow, and also a volume
                            // overflow when the summed weight is not below the weight limit; a
                            // volume overflow with spare weight skips to the volume branch further
                            // down.
                            decimal remainder;
                            // Weight branch: remainder is the weight still free on the pallet.
                            // With no free weight the loop stops and the line keeps its current
                            // TO_LPN_ID.
                            if (stockupPallet.LPN_WEIGHT + preCalCounte > stockupPallet.PALLET_WEIGHT_LIMIT)//剩余重量小于商品重量
                            {
                                remainder = stockupPallet.PALLET_WEIGHT_LIMIT - stockupPallet.LPN_WEIGHT;
                                if (remainder <= decimal.Zero)
                                {
                                    break;
                                }
                                // With IS_CASE_SPLIT "Y" the fitted amount is counted in
                                // STOCKUP_QTY units weighing caseRemainder each; otherwise it is
                                // counted in whole "3" packs.
                                if (!string.IsNullOrEmpty(wavetemp.IS_CASE_SPLIT) && wavetemp.IS_CASE_SPLIT == "Y")
                                {
                                    //剩余重量能放几箱
                                    decimal? caseRemainder = _EAPackDetail.PACK_QTY / _PackDetail.PACK_QTY;
                                    // Example: "6" PACK_QTY 120 and "3" PACK_QTY 12 give
                                    // caseRemainder 10; with limit 500 and load 470 the remainder
                                    // 30 allows truncate(30 / 10) = 3 units.
                                    decimal caseRemainder1 = Convert.ToDecimal(Math.Truncate(CommonMethod.GetDecValue(remainder / caseRemainder)));
                                    // Takes one unit off if the load with these units would still
                                    // pass the weight limit.
                                    if (stockupPallet.LPN_WEIGHT + (caseRemainder1 * caseRemainder) > stockupPallet.PALLET_WEIGHT_LIMIT)
                                    {
                                        caseRemainder1 = caseRemainder1 - decimal.One;
                                    }
                                    if (caseRemainder1 < decimal.One) //放不下
                                    {
                                        // Not even one case fits. On an empty pallet the loop
                                        // stops. Otherwise the pallet is passed to
                                        // PalletFullMethod and the same line is retried.
                                        if (stockupPallet.LPN_WEIGHT == decimal.Zero)
                                        {
                                            break;
                                        }
                                        PalletFullMethod(stockupPalletList, stockupPallet);
                                        continue;
                                    }
                                    else if (caseRemainder1 >= decimal.One)
                                    {
                                        // The volume of these caseRemainder1 units is worked out
                                        // next so the weight fit can be cut back further by
                                        // volume.
                                        decimal? length = _PackDetail.LENGTH;
                                        decimal? width = _PackDetail.WIDTH;
                                        decimal? height = _PackDetail.HEIGHT;
                                        decimal? volume = (length * width) * height;
                                        decimal? caseVolume = volume / _count;
                                        decimal? preCal1 = (caseRemainder1 / _PackDetail.PACK_QTY) * caseVolume;
                                        preCal1 = Convert.ToDecimal(Math.Round(CommonMethod.GetDecValue(preCal1), 6));
                                        decimal? unitVolume = caseVolume / _PackDetail.PACK_QTY;
                                        // forupdteQty gets the unit count, the projected pallet
                                        // volume with those units, the volume limit and the volume
                                        // of one unit; its result replaces caseRemainder1 as the
                                        // count to place.
                                        caseRemainder1 = forupdteQty(CommonMethod.GetDecPlus(caseRemainder1), CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, preCal1), stockupPallet.PALLET_VOLUME_LIMIT, CommonMethod.GetDecPlus(unitVolume));
                                        // If the volume check leaves less than one unit and the
                                        // pallet holds no volume yet, the loop stops without
                                        // placing anything.
                                        if (caseRemainder1 < decimal.One && stockupPallet.LPN_VOLUME == decimal.Zero)
                                        {
                                            break;
                                        }
                                        // Weight and volume are recomputed from the possibly
                                        // reduced count; preCal1 is not rounded here, unlike the
                                        // first estimate.
                                        preCal1 = (caseRemainder1 / _PackDetail.PACK_QTY) * caseVolume;
                                        preCalCounte = caseRemainder1 * caseRemainder;
                                        stockupPallet.LPN_VOLUME = CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, preCal1);
                                        stockupPallet.LPN_WEIGHT = CommonMethod.GetDecPlus(stockupPallet.LPN_WEIGHT, preCalCounte);
                                        // The pallet is closed even if some room remains, and a
                                        // fresh arrangement is appended for later placements.
                                        stockupPallet.FULL = "Y";
                                        decimal? stockupQty = updateStockupDeatil.STOCKUP_QTY;
                                        // The line keeps at most caseRemainder1 units on this
                                        // pallet. Example: 24 units with 3 fitting leaves 3 here
                                        // and 21 for the clone below.
                                        updateStockupDeatil.STOCKUP_QTY = (updateStockupDeatil.STOCKUP_QTY >= caseRemainder1) ? caseRemainder1 : updateStockupDeatil.STOCKUP_QTY;
                                        updateStockupDeatil.TO_LPN_ID = stockupPallet.TO_LPN_ID;
                                        var neaKey = setStockupPalletArrange(stockupPallet);
                                        stockupPalletList.Add(neaKey);
                                        if (stockupQty > caseRemainder1)
                                        {
                                            // The clone is a JSON round trip of the line, so it
                                            // copies its serialized fields, including the
                                            // TO_LPN_ID just set. It gets the leftover quantity
                                            // and a new LINE_ID, is inserted at once, and becomes
                                            // the line the loop places next.
                                            var newRecord = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(updateStockupDeatil));
                                            newRecord.STOCKUP_QTY = stockupQty - caseRemainder1;
                                            newRecord.LINE_ID = _maxLine++;
                                            _repo.Insert<shipping_stockup_detail>(newRecord);
                                            updateStockupDeatil = newRecord;
                                            continue;
                                        }
                                    }
                                }
                                //剩余重量能放几个
                                else
                                {
                                    // Non-split weight fit counts whole "3" packs weighing the "6"
                                    // PACK_QTY each. Example: remainder 300 with "6" PACK_QTY 120
                                    // gives truncate(2.5) = 2 packs, weight 240.
                                    decimal EARemainder1 = Convert.ToDecimal(Math.Truncate(CommonMethod.GetDecValue(remainder / _EAPackDetail.PACK_QTY)));
                                    if (EARemainder1 <= decimal.Zero)
                                    {
                                        if (stockupPallet.LPN_WEIGHT == decimal.Zero)
                                        {
                                            break;
                                        }
                                        PalletFullMethod(stockupPalletList, stockupPallet);
                                        continue;
                                    }
                                    if (EARemainder1 > decimal.Zero)
                                    {
                                        preCalCounte = EARemainder1 * _EAPackDetail.PACK_QTY;
                                        // Takes one pack off if the load with these packs would
                                        // still pass the weight limit.
                                        if (stockupPallet.LPN_WEIGHT + preCalCounte > stockupPallet.PALLET_WEIGHT_LIMIT)
                                        {
                                            EARemainder1 = EARemainder1 - decimal.One;
                                        }
                                        // If that leaves no whole pack, the pallet goes to
                                        // PalletFullMethod and the line is tried again, here
                                        // without the empty-pallet test used above.
                                        if (EARemainder1 <= decimal.Zero)
                                        {
                                            PalletFullMethod(stockupPalletList, stockupPallet);
                                            continue;
                                        }
                                    }
                                    if (EARemainder1 > decimal.Zero)
                                    {
                                        decimal? length = _PackDetail.LENGTH;
                                        decimal? width = _PackDetail.WIDTH;
                                        decimal? height = _PackDetail.HEIGHT;
                                        decimal? volume = (length * width) * height;
                                        // unitVolume here is the volume of one whole "3" pack, not
                                        // of one STOCKUP_QTY unit as in the split branch.
                                        decimal? unitVolume = volume / _count;
                                        decimal? preCal1 = EARemainder1 * unitVolume;
                                        preCal1 = Convert.ToDecimal(Math.Round(CommonMethod.GetDecValue(preCal1), 6));
                                        // forupdteQty can cut the pack count to meet the volume
                                        // limit; zero packs on a pallet with no volume stops the
                                        // loop.
                                        EARemainder1 = forupdteQty(EARemainder1, CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, preCal1), stockupPallet.PALLET_VOLUME_LIMIT, CommonMethod.GetDecPlus(unitVolume));
                                        if (EARemainder1 <= decimal.Zero && stockupPallet.LPN_VOLUME == decimal.Zero)
                                        {
                                            break;
                                        }
                                        preCal1 = EARemainder1 * unitVolume;
                                        preCal1 = Convert.ToDecimal(Math.Round(CommonMethod.GetDecValue(preCal1), 6));
                                        preCalCounte = EARemainder1 * _EAPackDetail.PACK_QTY;
                                        stockupPallet.LPN_VOLUME = CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, preCal1);
                                        stockupPallet.LPN_WEIGHT = CommonMethod.GetDecPlus(stockupPallet.LPN_WEIGHT, preCalCounte);
                                        stockupPallet.FULL = "Y";
                                        decimal? arrangQty = updateStockupDeatil.STOCKUP_QTY;
                                        // Packs are turned back into STOCKUP_QTY units: 2 packs of
                                        // PACK_QTY 12 give 24. When either value is null,
                                        // STOCKUP_QTY stays as it is and no clone is made.
                                        decimal? stockupQty = EARemainder1 * _PackDetail.PACK_QTY;
                                        updateStockupDeatil.STOCKUP_QTY = (updateStockupDeatil.STOCKUP_QTY >= stockupQty && (updateStockupDeatil.STOCKUP_QTY != null && stockupQty != null)) ? stockupQty : updateStockupDeatil.STOCKUP_QTY;
                                        updateStockupDeatil.TO_LPN_ID = stockupPallet.TO_LPN_ID;
                                        var neaKey = setStockupPalletArrange(stockupPallet);
                                        stockupPalletList.Add(neaKey);
                                        // Leftover, for example 40 - 24 = 16 units, becomes a new
                                        // inserted line that the loop places next.
                                        if (arrangQty > stockupQty && (arrangQty != null && stockupQty != null))
                                        {
                                            var newRecord = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(updateStockupDeatil));
                                            newRecord.STOCKUP_QTY = arrangQty - stockupQty;
                                            newRecord.LINE_ID = _maxLine++;
                                            _repo.Insert<shipping_stockup_detail>(newRecord);
                                            updateStockupDeatil = newRecord;
                                            continue;
                                        }
                                    }
                                }
                                // Reached only when a weight branch has placed the line with no
                                // leftover quantity; the line's loop ends here.
                                break;
                            }
                        }
                        // Volume branch: reached when the summed volume passes PALLET_VOLUME_LIMIT
                        // and the weight branch did not run. remainder is the free volume; none
                        // left stops the loop.
                        if (stockupPallet.LPN_VOLUME + preCal > stockupPallet.PALLET_VOLUME_LIMIT)
                        {
                            decimal remainder = stockupPallet.PALLET_VOLUME_LIMIT - stockupPallet.LPN_VOLUME;
                            if (remainder <= decimal.Zero)
                            {
                                break;
                            }
                            var length = _PackDetail.LENGTH;
                            var width = _PackDetail.WIDTH;
                            var height = _PackDetail.HEIGHT;
                            var volume = (length * width) * height;
                            // preCal is reused from here on as the volume of one whole "3" pack,
                            // for example 60000 / 1000000 = 0.06.
                            preCal = volume / _count;
                            if (!string.IsNullOrEmpty(wavetemp.IS_CASE_SPLIT) && wavetemp.IS_CASE_SPLIT == "Y")
                            {
                                // Case split by volume: one STOCKUP_QTY unit takes caseVolume, for
                                // example 0.06 / 12 = 0.005. With 0.15 free that is truncate(30) =
                                // 30 units, adding 30 / 12 x 0.06 = 0.15 volume and 30 x
                                // caseRemainder weight.
                                decimal? caseRemainder = _EAPackDetail.PACK_QTY / _PackDetail.PACK_QTY;
                                decimal? caseVolume = preCal / _PackDetail.PACK_QTY;
                                decimal caseRemainder2 = Convert.ToDecimal(Math.Truncate(CommonMethod.GetDecValue(remainder / caseVolume)));//剩余空间能放几箱
                                // Takes one unit off if the load with these units would still pass
                                // the volume limit.
                                if (stockupPallet.LPN_VOLUME + (caseRemainder2 * caseVolume) > stockupPallet.PALLET_VOLUME_LIMIT)
                                {
                                    caseRemainder2 = caseRemainder2 - decimal.One;
                                }
                                if (caseRemainder2 < decimal.One)
                                {
                                    // On an empty pallet the loop stops. Otherwise there is no
                                    // continue here. The while loop still runs again on the next
                                    // open pallet, because nothing after this branch breaks.
                                    if (stockupPallet.LPN_VOLUME == decimal.Zero)
                                    {
                                        break;
                                    }
                                    PalletFullMethod(stockupPalletList, stockupPallet);
                                }
                                else if (caseRemainder2 >= decimal.One)
                                {
                                    decimal? peCalWeight = caseRemainder2 * caseRemainder;
                                    decimal? valu = (caseRemainder2 / _PackDetail.PACK_QTY) * preCal;
                                    valu = Convert.ToDecimal(Math.Round(CommonMethod.GetDecValue(valu), 6));
                                    stockupPallet.LPN_VOLUME = CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, valu);
                                    stockupPallet.LPN_WEIGHT = CommonMethod.GetDecPlus(stockupPallet.LPN_WEIGHT, peCalWeight);
                                    //新增1行将托盘扔满
                                    stockupPallet.FULL = "Y";
                                    decimal? arrangQty = updateStockupDeatil.STOCKUP_QTY;
                                    //更新拣货行拣货数量
                                    updateStockupDeatil.STOCKUP_QTY = (updateStockupDeatil.STOCKUP_QTY >= caseRemainder2) ? caseRemainder2 : updateStockupDeatil.STOCKUP_QTY;
                                    updateStockupDeatil.TO_LPN_ID = stockupPallet.TO_LPN_ID;
                                    var neaKey = setStockupPalletArrange(stockupPallet);
                                    stockupPalletList.Add(neaKey);
                                    // If more units remain than fit, the rest is cloned into a new
                                    // inserted line and the while loop goes round again on it;
                                    // otherwise the line is done.
                                    if (arrangQty > caseRemainder2)
                                    {
                                        var newRecord = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(updateStockupDeatil));
                                        newRecord.STOCKUP_QTY = arrangQty - caseRemainder2;
                                        newRecord.LINE_ID = _maxLine++;
                                        _repo.Insert<shipping_stockup_detail>(newRecord);
                                        updateStockupDeatil = newRecord;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Non-split by volume counts whole "3" packs that fit in the free
                                // volume. Example: 0.15 free at 0.06 per pack gives truncate(2.5)
                                // = 2, so a pallet at 0.85 of 1.0 gains 0.12.
                                decimal? peCalVolume1 = remainder / preCal;
                                decimal peCalVolume1Remainder = (Convert.ToDecimal(Math.Truncate(CommonMethod.GetDecValue(peCalVolume1))));
                                if (peCalVolume1Remainder <= decimal.Zero)
                                {
                                    if (stockupPallet.LPN_VOLUME == decimal.Zero)
                                    {
                                        break;
                                    }
                                    PalletFullMethod(stockupPalletList, stockupPallet);
                                }
                                else if (peCalVolume1Remainder > decimal.Zero)
                                {
                                    // Takes one pack off if the load with these packs would still
                                    // pass the volume limit.
                                    peCalVolume1 = (peCalVolume1Remainder * preCal);
                                    if (stockupPallet.LPN_VOLUME + peCalVolume1 > stockupPallet.PALLET_VOLUME_LIMIT)
                                    {
                                        peCalVolume1Remainder -= decimal.One;
                                    }
                                    if (peCalVolume1Remainder <= decimal.Zero)
                                    {
                                        PalletFullMethod(stockupPalletList, stockupPallet);
                                    }
                                    else if (peCalVolume1Remainder > decimal.Zero)
                                    {
                                        // Despite their names, peCalVolume is the added weight
                                        // (packs x "6" PACK_QTY) and peCalWeight the added volume
                                        // (packs x preCal, rounded to six decimals).
                                        decimal? peCalVolume = peCalVolume1Remainder * _EAPackDetail.PACK_QTY;
                                        decimal? peCalWeight = peCalVolume1Remainder * preCal;
                                        peCalWeight = Convert.ToDecimal(Math.Round(CommonMethod.GetDecValue(peCalWeight), 6));
                                        stockupPallet.LPN_VOLUME = CommonMethod.GetDecPlus(stockupPallet.LPN_VOLUME, peCalWeight);
                                        stockupPallet.LPN_WEIGHT = CommonMethod.GetDecPlus(stockupPallet.LPN_WEIGHT, peCalVolume);
                                        stockupPallet.FULL = "Y";
                                        decimal? arrangQty = updateStockupDeatil.STOCKUP_QTY;
                                        // Packs become STOCKUP_QTY units, 2 x 12 = 24; a null on
                                        // either side leaves the line's quantity as it is.
                                        decimal? prcCalQty = peCalVolume1Remainder * _PackDetail.PACK_QTY;
                                        updateStockupDeatil.STOCKUP_QTY = (updateStockupDeatil.STOCKUP_QTY >= prcCalQty && (updateStockupDeatil.STOCKUP_QTY != null && prcCalQty != null)) ? prcCalQty : updateStockupDeatil.STOCKUP_QTY;
                                        updateStockupDeatil.TO_LPN_ID = stockupPallet.TO_LPN_ID;
                                        var neaKey = setStockupPalletArrange(stockupPallet);
                                        stockupPalletList.Add(neaKey);
                                        // Leftover goes to a new inserted clone that the next pass
                                        // places; with nothing left the loop ends.
                                        if (arrangQty > prcCalQty && (arrangQty != null && prcCalQty != null))
                                        {
                                            var newRecord = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(updateStockupDeatil));
                                            newRecord.STOCKUP_QTY = arrangQty - prcCalQty;
                                            newRecord.LINE_ID = _maxLine++;
                                            _repo.Insert<shipping_stockup_detail>(newRecord);
                                            updateStockupDeatil = newRecord;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached only when neither summed limit is exceeded yet the first fit
                            // check failed, which requires a null compared value because C#
                            // comparisons with null are false; the line is left unplaced.
                            break;
                        }
                    }
                    // Only the list's original line is updated here, saving its final STOCKUP_QTY
                    // and TO_LPN_ID; clones were written by Insert when they were split off.
                    _repo.Update<shipping_stockup_detail>(_NotStorageStockupDetailList[s]);
                    // Commits once per non-storage line, so each line's update and the clones
                    // inserted for it are committed before the next line is processed.
                    _unitofWork.Commit(true);
                }
            }
        }
        #endregion
    }
}
