/*
 * Innermost generator of the chain; it returns the lines given through SetDetails as they are.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 波次转库创建
    /// </summary>
    public class ShippingWaveStockupGenerateNone:ShippingWaveStockupGenerateAbstract
    {
        public ShippingWaveStockupGenerateNone(IWmsWorkContext unity) : base(unity)
        {
        }

        public void SetDetails(List<shipping_stockup_detail> details)
        {
            Data = details;
        }

        /// <summary>
        /// Returns that same list object, so decorators that modify it change the caller's list;
        /// the result is null if SetDetails never ran.
        /// </summary>
        public override List<shipping_stockup_detail> Generate()
        {
            return Data;
        }
    }
}
