/*
 * A public class with no members; its instances carry no data.
 */
namespace SCM.WMS7.Proxy.ThirdParty
{
    public class BillingPriceMethodQueryDTO2
    {
    }
}
