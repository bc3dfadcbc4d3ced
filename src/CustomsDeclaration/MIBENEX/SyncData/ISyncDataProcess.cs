/*
 * Init takes a shipping order id, then Execute runs.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData
{
    public interface ISyncDataProcess
    {
        void Init(string shippingOrderId);

        void Execute();
    }
}
