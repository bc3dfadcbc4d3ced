/*
 * Adds no filter, so for a line that assigns by wave the group is every open record on the same
 * wave and grid port, the record itself included.
 */
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    public class WaveGridPortOrderDataDimension : GridPortOrderDataDimensionBase
    {
        public WaveGridPortOrderDataDimension(IWmsWorkContext wmsWorkContext) : base(wmsWorkContext) {
           
        }
        protected override IQueryable<wave_pick_task_customer_split> Filter(IQueryable<wave_pick_task_customer_split> search)
        {
            return search;
        }
    }
}
