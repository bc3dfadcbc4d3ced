/*
 * Turns a requested pick quantity for one shipping order into a quantity for each of the order's
 * allocated pick details. SetPickData must run first: it stores the quantity and the optional pick
 * IDs, and registers the order with the shared related-data cache that GetProcessData reads.
 * GetProcessData checks the total, spreads the quantity and records in PickIds which picks were
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder
{
    public class GenerateProductShippingPickDetailProcess : IGenerateShippingPickDetailProcess
    {
        private CacheShippingOrderRelatedData _shippingOrderRelatedData;

        private decimal _pickQty;

        /// <summary>
        /// Optional filter: null or empty means every allocated pick of the order is eligible.
        /// </summary>
        private List<string> _pickIds;

        /// <summary>
        /// Null until GetProcessData runs; after that it holds only the picks that were given a
        /// positive share.
        /// </summary>
        public List<string> PickIds { get; private set; }

        public GenerateProductShippingPickDetailProcess(CacheShippingOrderRelatedData shippingOrderRelatedData)
        {
            _shippingOrderRelatedData = shippingOrderRelatedData;
        }

        /// <summary>
        /// Spreads the picked quantity over the order's allocated picks (those named in the pick
        /// data, when it names any), in order, each up to its allocated quantity; PickIds are the
        /// picks that received a quantity.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            CheckPickQty();
            var result = new Dictionary<shipping_pick_detail, decimal>();
            decimal surplusQty = _pickQty;
            var picks = _shippingOrderRelatedData.GetPicks()
                .Where(x => (x.ALLOCATED_QTY ?? 0) > 0 && (_pickIds == null || _pickIds.Count == 0 || _pickIds.Contains(x.PICK_ID)));
            foreach (var pick in picks)
            {
                if (surplusQty <= 0)
                {
                    break;
                }
                // For example, 7 to pick over picks with 5 and 4 allocated gives 5 and then 2, and
                // the loop stops with nothing left.
                decimal qty = Math.Min(pick.ALLOCATED_QTY ?? 0, surplusQty);
                result.Add(pick, qty);
                surplusQty -= qty;
            }
            PickIds = result.Keys.Select(x => x.PICK_ID).ToList();
            return result;
        }

        public void SetPickData(PickDTO pickDTO)
        {
            _pickQty = (decimal)pickDTO.PickQty;
            _pickIds = pickDTO.PickIds;
            _shippingOrderRelatedData.Register(pickDTO.ShippingOrderId, null);
        }

        private void CheckPickQty()
        {
            // Sums ALLOCATED_QTY over every pick of the order regardless of _pickIds; null
            // allocations add nothing, and Convert.ToDecimal of a null total gives zero.
            decimal allocatedQty = Convert.ToDecimal(_shippingOrderRelatedData.GetPicks().Sum((shipping_pick_detail x) => x.ALLOCATED_QTY));
            if (allocatedQty < _pickQty)
            {
                throw new BusinessException("拣货量大于剩余未拣货量");
            }
        }
    }
}
