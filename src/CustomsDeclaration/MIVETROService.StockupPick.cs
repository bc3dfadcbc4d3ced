/*
 * Allocates picked quantities from pallet stock-up detail rows onto customer order lines,
 * splitting a stock-up row when only part of it is taken, then hands the affected rows to DoPick.
 * BorrowPick first checks the total against what the matching rows still have open. It then uses
 * rows on the pick's own order line before drawing from other rows of the same SKU. It writes
 * changes through _repo and _unitofWork and commits after each pick that needs a split or a move.
 * CheckStockupPick is a separate validator that throws a BusinessException on the first missing or
 * invalid field of a pick request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Func.Lambda;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        #region
        /// <summary>
        /// toStockupDetails are the candidate rows to draw from, and picks are the quantities to
        /// place. SSD_UDF9 holds the quantity already drawn from a row, SSD_UDF8 the amount taken
        /// in the current pass, and SSD_UDF10 = "Y" marks a row as handled.
        /// </summary>
        private void BorrowPick(List<v_shipping_pick_list> picks,
            List<shipping_stockup_detail> toStockupDetails)
        {
            // picks.First() throws if picks is empty. firstData also supplies the default target
            // LPN.
            var firstData = picks.First();
            var stockupDetails = toStockupDetails.Where(o => o.SKU_ID == firstData.SKU_ID).ToList();
            var pickedQty = picks.Sum(o => o.PICKED_QTY);
            // Total borrowed quantity may not exceed what the pallet still has available for this
            // SKU. Only the first pick's SKU is matched, so picks are expected to share one SKU.
            if (pickedQty > stockupDetails.Sum(o => CommonMethod.GetDecReduce(o.STOCKUP_QTY, o.PICKED_QTY,
                    o.SSD_UDF9.IsEmpty() ? 0 : Convert.ToDecimal(o.SSD_UDF9))))
            {
                throw new BusinessException("拣货数量大于台板可拣货数量");
            }

            // Order ids and line ids are collected separately, so the query can also return rows
            // whose order and line pair was never in stockupDetails.
            var orderIds = stockupDetails.Select(o => o.SHIPPING_ORDER_ID).Distinct().ToList();
            var lineIds = stockupDetails.Select(o => o.ORDER_LINE_ID).Distinct().ToList();

            var stockupData =
                _repo.GetByQuery<shipping_stockup_detail>(o => orderIds.Contains(o.SHIPPING_ORDER_ID) &&
                                                               lineIds.Contains(o.ORDER_LINE_ID));
            // Maps each (order, order line) pair to its highest LINE_ID. A split row later takes
            // m[k] + 1, and m is updated each time so repeated splits keep getting new numbers.
            var m = stockupData
                .GroupBy(o => new ds<string, decimal?>(o.SHIPPING_ORDER_ID, o.ORDER_LINE_ID))
                .ToDictionary(o => o.Key, o => o.Max(s => s.LINE_ID));

            //拣货到对应的PO上
            var toStockups = toStockupDetails.First();
            // The target customer and wave come from the first candidate row only.
            var toCustomer = toStockups.CUSTOMER_ID;
            var toWaveId = toStockups.WAVE_ID;

            var toLpn = firstData.TO_LPN_ID;
            // If the wave already has a pick for this customer, its most recently created
            // TO_LPN_ID replaces the pick's own. All picks in the call then share that one target
            // LPN.
            var toPick = _repo
                .GetQueryableByQuery<v_shipping_pick_list>(o => o.WAVE_ID == toWaveId && o.CUSTOMER_ID == toCustomer, false)
                .OrderByDescending(o => o.CREATED_DATE).FirstOrDefault();
            if (toPick != null)
            {
                toLpn = toPick.TO_LPN_ID;
            }

            foreach (var item in picks)
            {
                var newStockUpDatas = new List<shipping_stockup_detail>();
                var newDataList = new List<shipping_stockup_detail>();
                // pQty is what is still left to place for this pick, and each matched row lowers
                // it.
                decimal pQty = item.PICKED_QTY;
                // Rows already on the pick's own order and line are used first. They get no new
                // rows, and only their UDF fields change.
                var sameData = toStockupDetails.Where(o =>
                    o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID &&
                    o.ORDER_LINE_ID == item.ORDER_LINE_ID).ToList();
                if (sameData.Any())
                {
                    foreach (var sd in sameData
                        .Where(o => o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID &&
                                    o.ORDER_LINE_ID == item.ORDER_LINE_ID).ToList())
                    {
                        //部分拣货的数量
                        decimal data = CommonMethod.GetDecReduce(sd.STOCKUP_QTY, sd.PICKED_QTY,
                            sd.SSD_UDF9.IsEmpty() ? 0 : Convert.ToDecimal(sd.SSD_UDF9));
                        // A row with nothing open is just flagged and skipped, and it is never
                        // cloned into newDataList.
                        if (data == Decimal.Zero)
                        {
                            sd.SSD_UDF10 = "Y";
                            continue;
                        }

                        //部分拣货的数量大于拣货数量
                        if (data > pQty)
                        {
                            // Only part of the row is needed. For example, with 8 open and pQty 5,
                            // SSD_UDF8 becomes "5", SSD_UDF9 grows by 5 and pQty drops to 0.
                            sd.SSD_UDF8 = pQty.ToString();
                            sd.SSD_UDF9 = (CommonMethod.GetDecPlus(
                                    sd.SSD_UDF9.IsEmpty() ? 0 : Convert.ToDecimal(sd.SSD_UDF9), pQty))
                                .ToString();
                            // The row counts as handled only once the drawn quantity plus
                            // PICKED_QTY reaches STOCKUP_QTY.
                            var totalQty = Convert.ToDecimal(sd.SSD_UDF9) + sd.PICKED_QTY;
                            if (totalQty >= sd.STOCKUP_QTY)
                            {
                                sd.SSD_UDF10 = "Y";
                            }

                            pQty = 0;
                        }
                        else //部分拣货的数量小于拣货数量
                        {
                            // The whole open amount of the row is taken, so the row is always
                            // flagged.
                            pQty = CommonMethod.GetDecReduce(pQty, data);
                            sd.SSD_UDF8 = data.ToString();
                            sd.SSD_UDF9 = (CommonMethod.GetDecPlus(
                                    sd.SSD_UDF9.IsEmpty() ? 0 : Convert.ToDecimal(sd.SSD_UDF9), data))
                                .ToString();
                            sd.SSD_UDF10 = "Y";
                        }

                        // The clone passed to DoPick gets STOCKUP_QTY = SSD_UDF8 + PICKED_QTY, so
                        // it carries just this pass's quantity on top of what was picked before.
                        var newSd = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(sd);
                        if (!newSd.SSD_UDF8.IsEmpty())
                        {
                            newSd.STOCKUP_QTY = CommonMethod.GetDecPlus(Convert.ToDecimal(newSd.SSD_UDF8),
                                newSd.PICKED_QTY);
                        }

                        newDataList.Add(newSd);
                        // SSD_UDF8 is cleared on the source row after cloning, so the per-pass
                        // amount stays only on the clone.
                        sd.SSD_UDF8 = null;
                        if (pQty == Decimal.Zero)
                        {
                            break;
                        }
                    }
                }

                // Any remainder is drawn from other rows of the same SKU, which may belong to
                // other orders. They are moved to the pick's LOC and LPN.
                if (pQty > Decimal.Zero)
                {
                    //剩余需拉的数量，分片
                    foreach (var sitem in stockupDetails.Where(o => o.SKU_ID == item.SKU_ID))
                    {
                        //部分拣货的数量
                        decimal data = CommonMethod.GetDecReduce(sitem.STOCKUP_QTY, sitem.PICKED_QTY,
                            sitem.SSD_UDF9.IsEmpty() ? 0 : Convert.ToDecimal(sitem.SSD_UDF9));
                        if (data == Decimal.Zero)
                        {
                            sitem.SSD_UDF10 = "Y";
                            continue;
                        }

                        if (data > pQty)
                        {
                            var k = new ds<string, decimal?>(sitem.SHIPPING_ORDER_ID, sitem.ORDER_LINE_ID);

                            var newSitem = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(sitem);
                            // A key missing from m makes this indexer throw. Keys come from the
                            // rows loaded into stockupData.
                            m[k] = m[k] + 1;
                            newSitem.LINE_ID = m[k];
                            newSitem.STOCKUP_QTY = CommonMethod.GetDecReduce(sitem.STOCKUP_QTY, pQty);
                            // The status of the remainder row follows its quantities. With
                            // PICKED_QTY 0 it is New; with PICKED_QTY 4 it is Stockup if
                            // STOCKUP_QTY is at most 4, and PartStockup otherwise.
                            if (newSitem.PICKED_QTY > 0 && newSitem.STOCKUP_QTY <= newSitem.PICKED_QTY)
                            {
                                newSitem.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                            }
                            else if (newSitem.PICKED_QTY > 0 && newSitem.STOCKUP_QTY > newSitem.PICKED_QTY)
                            {
                                newSitem.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                            }
                            else
                            {
                                newSitem.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            }

                            CommonMethod.AutoFillModelData(newSitem, _unity, true, true, null);
                            newStockUpDatas.Add(newSitem);
                            // Adding to stockupDetails while enumerating it works only because
                            // this branch sets pQty to zero, so the loop breaks before it reads
                            // the list again.
                            stockupDetails.Add(newSitem);
                            stockupData.Add(newSitem);

                            //处理当前数据
                            sitem.LOC = item.LOC;
                            sitem.LPN_ID = item.LPN_ID;
                            // The original row keeps its LINE_ID but now holds exactly the
                            // borrowed quantity, with PICKED_QTY reset. The clone above keeps the
                            // rest.
                            sitem.STOCKUP_QTY = pQty;
                            sitem.PICKED_QTY = decimal.Zero;
                            sitem.SSD_UDF10 = "Y";
                            pQty = Decimal.Zero;
                        }
                        else
                        {
                            // The whole row is borrowed. Only its location, LPN and flag change,
                            // and pQty drops by the row's open amount.
                            pQty = CommonMethod.GetDecReduce(pQty, data);
                            sitem.LOC = item.LOC;
                            sitem.LPN_ID = item.LPN_ID;
                            sitem.SSD_UDF10 = "Y";
                        }

                        // The tracked row from stockupData is updated rather than sitem itself.
                        // The listed fields (LOC, LPN_ID, STOCKUP_QTY, PICKED_QTY) are passed to
                        // Extend, and the row matched has the same order, order line and LINE_ID
                        // as sitem.
                        var newSitem1 = stockupData.First(o =>
                            o.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID && o.ORDER_LINE_ID == sitem.ORDER_LINE_ID &&
                            o.LINE_ID == sitem.LINE_ID);
                        SCM.WMS7.DTO.AutoMapper.Extend(newSitem1, sitem, null, false, null,
                            new List<string> { "LOC", "LPN_ID", "STOCKUP_QTY", "PICKED_QTY" }.ToArray());
                        _repo.Update(newSitem1);

                        var newSd =
                            WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(sitem);
                        newDataList.Add(newSd);

                        if (pQty == Decimal.Zero)
                        {
                            break;
                        }
                    }

                    // Split rows are added to the context only after the loop, and the row updates
                    // made inside the loop are committed together with them.
                    if (newStockUpDatas.Any())
                    {
                        _unitofWork.DataContext.shipping_stockup_detail.AddRange(newStockUpDatas);
                    }

                    // This commit runs once per pick that reached this phase, and it runs before
                    // that pick's DoPick call.
                    _unitofWork.Commit(true);
                }

                // Every row passed to DoPick is flagged "Y", including clones taken from rows that
                // were only partly drawn.
                newDataList.ForEach(o => { o.SSD_UDF10 = "Y"; });

                // DoPick receives the collected rows, the shared target LPN and the pick's
                // customer in PICK_UDF4, together with the pick's full original quantity rather
                // than any remainder.
                DoPick(newDataList, new WaveStockupPickSubmitDTO()
                {
                    TO_LPN_ID = toLpn,
                    PICK_UDF4 = item.CUSTOMER_ID
                }, item.PICKED_QTY);
            }

            // A final commit persists the changes DoPick made to the context for the last picks.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Checks run in a fixed order (wave, SKU, customer, LPN, target LPN, location, quantity),
        /// and only the first failure is reported. Null and empty strings are both rejected.
        /// </summary>
        private void CheckStockupPick(WaveStockupPickSubmitDTO pick)
        {
            if (string.IsNullOrEmpty(pick.WAVE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有波次信息");
            }

            //SKU
            if (string.IsNullOrEmpty(pick.SKU_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("SKU_ID".R() + "IS_NOT_NULL".R());
            }

            //客户ID
            if (string.IsNullOrEmpty(pick.CUSTOMER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                    "CUSTOMER_ID".R() + "IS_NOT_NULL".R());
            }

            //LPN
            if (string.IsNullOrEmpty(pick.LPN_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("LPN_ID".R() + "IS_NOT_NULL".R());
            }

            //TO_LPN
            if (string.IsNullOrEmpty(pick.TO_LPN_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("TO_LPN_ID".R() + "IS_NOT_NULL".R());
            }

            //LOC
            if (string.IsNullOrEmpty(pick.LOC))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("LOC".R() + "IS_NOT_NULL".R());
            }

            // Quantity must be present and strictly positive, so a null, zero or negative
            // PICKED_QTY is rejected.
            if (!pick.PICKED_QTY.HasValue || pick.PICKED_QTY <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("拣货数量必须大于0");
            }
        }
        #endregion
    }
}
