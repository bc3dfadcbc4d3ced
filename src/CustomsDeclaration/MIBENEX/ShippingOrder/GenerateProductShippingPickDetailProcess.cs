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

        private List<string> _pickIds;

        public List<string> PickIds { get; private set; }

        public void SetPickData(PickDTO pickDTO)
        {
            _pickQty = (decimal)pickDTO.PickQty;
            _pickIds = pickDTO.PickIds;
            _shippingOrderRelatedData.Register(pickDTO.ShippingOrderId, null);
        }

        private void CheckPickQty()
        {
            // The check runs against allocated quantity summed over every pick detail on the
            // order, not only those in _pickIds.
            decimal allocatedQty = Convert.ToDecimal(_shippingOrderRelatedData.GetPicks().Sum((shipping_pick_detail x) => x.ALLOCATED_QTY));
            if (allocatedQty < _pickQty)
            {
                throw new BusinessException("拣货量大于剩余未拣货量");
            }
        }
    }
}
