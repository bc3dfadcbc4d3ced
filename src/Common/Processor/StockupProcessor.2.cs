/*
 * Adjusts a shipping order line's stock-up quantity and status from pending stock-up records, and
 * turns stock-up detail rows into pick-detail DTOs. UpdateDetail reads _stockups2 and Detail,
 * which must be set before it runs. IsForward chooses whether the summed quantity is added or
 * passed to CommonMethod.GetDecReduce. GetNowStockupDatas loads rows from _relatedData when
 * present, otherwise from the database, and keeps only rows with a picked quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Enum = SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor
{
    public partial class StockupProcessor : OutboundProcessor
    {
        public void UpdateDetail()
        {
            // With no records, Detail is left unchanged.
            if (_stockups2 == null || !_stockups2.Any())
            {
                return;
            }
            var stockup2QTY = _stockups2.Sum(n => n.STOCKUP_QTY);
            if (!IsForward)
            {
                // A null quantity counts as zero, so 4 plus records of 3 and 2 gives 9.
                Detail.STOCKUP_QTY = (Detail.STOCKUP_QTY ?? 0) + stockup2QTY;
            }
            else
            {
                Detail.STOCKUP_QTY = CommonMethod.GetDecReduce(Detail.STOCKUP_QTY, stockup2QTY);
            }
            // A zero quantity resets the status to New. Otherwise reaching ORDER_QTY gives Stockup
            // and staying below it gives PartStockup, so 9 of 10 is PartStockup.
            if (Detail.STOCKUP_QTY == 0)
            {
                Detail.STOCKUP_STATUS_SC = Enum.OrderStockupStatus.New;
            }
            else
            {
                Detail.STOCKUP_STATUS_SC = Detail.STOCKUP_QTY >= Detail.ORDER_QTY ? Enum.OrderStockupStatus.Stockup : Enum.OrderStockupStatus.PartStockup;
            }
        }
        public List<ShippingWaveStockupDTO> GenerateStockupPickDetails(List<shipping_stockup_detail> stockupDetailList)
        {
            List<ShippingWaveStockupDTO> pickOrderStockupList = new List<ShippingWaveStockupDTO>();
            foreach (shipping_stockup_detail stockupDetail in stockupDetailList)
            {
                ShippingWaveStockupDTO detail = new ShippingWaveStockupDTO();
                detail.OWNER_ID = stockupDetail.OWNER_ID;
                detail.LOC = stockupDetail.LOC;
                detail.ORDER_LINE_ID = stockupDetail.ORDER_LINE_ID ?? 0;
                // This is the quantity still to pick, so 5 stocked with 2 picked gives 3. If
                // either value is null, the difference is null and becomes 0.
                detail.PICKED_QTY = (stockupDetail.STOCKUP_QTY - stockupDetail.PICKED_QTY) ?? 0;
                detail.SHIPPING_ORDER_ID = stockupDetail.SHIPPING_ORDER_ID;
                detail.LINE_ID = Convert.ToDecimal(stockupDetail.LINE_ID);
                detail.SKU_ID = stockupDetail.SKU_ID;
                detail.LPN_ID = CommonMethod.GetRealString(stockupDetail.LPN_ID);
                detail.TO_LPN_ID = CommonMethod.GetRealString(stockupDetail.TO_LPN_ID);
                detail.CASE_ID = CommonMethod.GetRealString(stockupDetail.CASE_ID);

                // Copies the lot attributes, named by LotAttributeDTO's properties, from the
                // stock-up row onto the DTO.
                detail.Extend(stockupDetail, attributes: typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray());
                pickOrderStockupList.Add(detail);
            }
            return pickOrderStockupList;
        }
        private List<shipping_stockup_detail> GetNowStockupDatas(List<decimal> lineIds)
        {
            // Only database rows are filtered by this order, the given line ids and the order
            // line. Rows from _relatedData are checked only for PICKED_QTY.
            var stockupDatas = (_relatedData != null ? _relatedData.GetStockupDetails() : aiql.DataContext.shipping_stockup_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID &&
            lineIds.Contains(q.LINE_ID) && q.ORDER_LINE_ID == Detail.LINE_ID).ToList()).Where(n => n.PICKED_QTY.HasValue);
            return Mapper.Map<List<shipping_stockup_detail>, List<shipping_stockup_detail>>(stockupDatas.ToList());
        }

    }
}
