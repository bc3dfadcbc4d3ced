/*
 * Declares a sync step that is initialised with a shipping order id and then executed.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData
{
    public interface ISyncDataProcess
    {
        void Init(string shippingOrderId);

        void Execute();
    }
}
