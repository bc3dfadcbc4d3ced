using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>The packing service of review: a packing order (shipping_packing) and its cartons.</summary>
    public class ShippingPackingServiceNew : ShippingPackingServiceAbstract
    {
        public ShippingPackingServiceNew(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
