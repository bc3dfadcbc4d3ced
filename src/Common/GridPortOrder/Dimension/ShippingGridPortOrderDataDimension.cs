/*
 * Narrows the open records that share a record's wave and grid port to those of other shipping
 * orders, for rule lines that assign by order.
 */
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    public class ShippingGridPortOrderDataDimension : GridPortOrderDataDimensionBase
    {
        public ShippingGridPortOrderDataDimension(IWmsWorkContext wmsWorkContext) : base(wmsWorkContext) {
           
        }

        protected override IQueryable<wave_pick_task_customer_split> Filter(IQueryable<wave_pick_task_customer_split> search)
        {
            var result = search.Where(w => w.SHIPPING_ORDER_ID != gridPortOrderData.SHIPPING_ORDER_ID
            );
            return result;
        }
    }
}
