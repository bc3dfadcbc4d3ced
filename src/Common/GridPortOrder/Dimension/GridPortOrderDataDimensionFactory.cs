using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    /// <summary>
    /// Holds the work context and has no members yet, so it creates none of the dimension classes.
    /// </summary>
    public class GridPortOrderDataDimensionFactory
    {

        private IWmsWorkContext wmsWorkContext;

        public GridPortOrderDataDimensionFactory(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }

      
    }
}
