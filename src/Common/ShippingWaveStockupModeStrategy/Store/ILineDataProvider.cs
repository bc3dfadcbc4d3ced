/*
 * Receives one decimal line id through SetLineId.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface ILineDataProvider
    {
        void SetLineId(decimal lineId);
    }
}
