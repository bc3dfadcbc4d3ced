/*
 * Spreads a picked quantity over stock-up detail rows in list order and records the share each row
 * gets, read back per shipping order. Init must run before GetProcessData or OrderIds, since it
 * rebuilds the row-to-quantity map they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Linq.Expressions;
using AutoMapper.Execution;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.OutboundProcessor
{
    public class WavePickGenerateShippingStockupDetail : IGenerateShippingStockupDetailByOrder
    {
        private Dictionary<shipping_stockup_detail, decimal> _processData;
        private List<shipping_stockup_detail> _stockDetails;
        private decimal _pickQty;
        public void Init(List<shipping_stockup_detail> stockDetails, decimal pickQty)
        {
            _stockDetails = stockDetails;
            _pickQty = pickQty;
            GenerateProcessData();
        }

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData(string shippingOrderId)
        {
            return _processData.Where(w => w.Key.SHIPPING_ORDER_ID == shippingOrderId).Select(s => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
        }

        private void GenerateProcessData()
        {
            _processData = new Dictionary<shipping_stockup_detail, decimal>();
            foreach (var stockDetail in _stockDetails)
            {
                // Once the pick quantity is used up, later rows get no entry at all rather than a
                // zero entry.
                if (_pickQty <= decimal.Zero)
                {
                    return;
                }

                var decReduce = CommonMethod.GetDecReduce(stockDetail.STOCKUP_QTY, stockDetail.PICKED_QTY);
                // Each row takes the smaller of the remaining pick quantity and its GetDecReduce
                // amount, so with 10 to pick and amounts 4, 8 and 5, the rows get 4 and 6 and the
                // third is left out.
                var qty = Math.Min(_pickQty, decReduce);
                _pickQty -= qty;
                // Rows are dictionary keys, so the same row appearing twice in the list makes Add
                // throw.
                _processData.Add(stockDetail, qty);

            }
        }

        public List<string> OrderIds => _processData.Select(x => x.Key.SHIPPING_ORDER_ID).Distinct().ToList();
    }
}
