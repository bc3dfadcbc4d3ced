using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>The packing service of review: a packing order (shipping_packing) and its cartons.</summary>
    public class ShippingPackingServiceNew : ShippingPackingServiceAbstract
    {
        public ShippingPackingServiceNew(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
    }
}
