/*
 * A single operation, keyed only by shipping order id, that returns nothing.
 */
namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface ITelvimexService
    {
        void CancelShippingProcessSerialStatus(string shippingOrderId);
    }
}
