/*
 * Spreads a picked quantity over pick detail lines. Init groups the picks by order line and sorts
 * those lines so the ones whose order quantity covers allocated plus picked come first. It then
 * flattens the lines into ShippingPickInfo items with positive allocation. SetPickQty sets the
 * amount, and GetProcessData fills the items in that order. Because it lowers both the items and
 * the amount, a second call goes on from what remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick
{
    public class GeneratePickDataProcess : IGenerateShippingPickDetailProcess
    {
        private List<ShippingPickInfo> _pickInfos;
        private decimal _pickQty;
        public List<ShippingPickInfo> PickInfos => _pickInfos.Where(x => x.AllocatedQty > 0).ToList();

        public GeneratePickDataProcess()
        {

        }

        public void Init(List<shipping_order_detail> details, List<shipping_pick_detail> picks)
        {
            // OrderBy is stable, so the original order within each rank is kept. The Where drops
            // lines with no allocation.
            _pickInfos = picks.GroupBy(x => new { x.SHIPPING_ORDER_ID, x.ORDER_LINE_ID }).ToDictionary(x => details.FirstOrDefault(y => y.SHIPPING_ORDER_ID == x.Key.SHIPPING_ORDER_ID && y.LINE_ID == x.Key.ORDER_LINE_ID), y => y.ToList()).OrderBy(x => x.Key.ORDER_QTY >= CommonMethod.GetDecPlus(x.Value.Sum(y => y.ALLOCATED_QTY), x.Value.Sum(y => y.PICKED_QTY)) ? 0 : 1).SelectMany(x => x.Value.ConvertAll(p => new ShippingPickInfo
            {
                PickDetail = p,
                AllocatedQty = p.ALLOCATED_QTY.Value
            })).Where(x => x.AllocatedQty > 0).ToList();

        }

        public void SetPickQty(decimal pickQty)
        {
            _pickQty = pickQty;
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            var temp = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var shippingPickInfo in _pickInfos)
            {
                // Stops as soon as the quantity is used up, so the later lines do not appear in
                // the result.
                if (_pickQty <= 0)
                {
                    break;
                }
                if (shippingPickInfo.AllocatedQty <= 0)
                {
                    continue;
                }
                // For example, quantity 7 over allocations 5 and 4 gives 5 and 2, which leaves
                // allocations of 0 and 2.
                var usedQty = Math.Min(_pickQty, shippingPickInfo.AllocatedQty);
                temp.Add(shippingPickInfo.PickDetail, usedQty);

                if (_pickQty >= shippingPickInfo.AllocatedQty)
                {
                    _pickQty -= shippingPickInfo.AllocatedQty;
                    shippingPickInfo.AllocatedQty = 0;
                }
                else
                {
                    shippingPickInfo.AllocatedQty -= _pickQty;
                    _pickQty = 0;
                }
            }

            return temp;
        }
    }
}
