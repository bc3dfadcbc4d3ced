/*
 * Setter hook through which a class receives an IWaveTaskProcessDataProvider.
 */
namespace SCM.WMS7.Service.Outbound.ShippingContainer
{
    public interface IHasWaveTaskProcessDataProvider
    {
        void SetProcessDataProvider(IWaveTaskProcessDataProvider provider);
    }
}
