/*
 * Receives a decimal line ID through SetLineId.
 */
namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface ILineDataProvider
    {
        void SetLineId(decimal lineId);
    }
}
