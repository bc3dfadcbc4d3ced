/*
 * Narrows the open records that share a record's wave and grid port to those of other customers,
 * which is the group used when the record's rule line assigns by customer.
 */
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    public class CustomerGridPortOrderDataDimension : GridPortOrderDataDimensionBase
    {
        public CustomerGridPortOrderDataDimension(IWmsWorkContext wmsWorkContext) : base(wmsWorkContext) {
           
        }

        protected override IQueryable<wave_pick_task_customer_split> Filter(IQueryable<wave_pick_task_customer_split> search)
        {
            var result = search.Where(w => w.CUSTOMER_ID != gridPortOrderData.CUSTOMER_ID
            );

            return result;
        }
    }
}
