/*
 * Implements the stockup mode strategy interface with only a stored work context and a FailResults
 * property whose getter always returns null.
 */
using Quantum.Applications;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public class ShippingWaveOrderStockupStrategyOld : IShippingWaveStockupModeStrategy
    {
        private IWmsWorkContext unity;

        public List<SyncResult> FailResults { get => null; }

        public ShippingWaveOrderStockupStrategyOld(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
