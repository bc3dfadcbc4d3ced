/*
 * Holds a location-converge template check and an order-id lookup; with no Decorator override,
 * Generate hands back the wrapped generator's lines unchanged.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Linq;
using Quantum.Applications;
using SCM.WMS7.DTO.Query.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Context;
using TaskUnity = Quantum.Applications.Task;
using Newtonsoft.Json.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 波次超量转库是否打散
    /// </summary>
    public class ShippingStockupCalculatorLocConvergeDecorator : ShippingWaveStockupGenerateDecorator
    {
        public ShippingStockupCalculatorLocConvergeDecorator(IWmsWorkContext unity)
            : base(unity)
        {
        }

        /// <summary>
        /// True only when IS_ASSIGN_LOC_CONVERGE is "Y" and ASSIGN_LOC_CONVERGE_MODE equals the
        /// picking mode's ordinal written as a string.
        /// </summary>
        private bool IsValid => Template.IS_ASSIGN_LOC_CONVERGE == FlagEnum.Y.ToString() && Template.ASSIGN_LOC_CONVERGE_MODE == AssignLocConvergeMode.PICKING.Ordinal().ToString();

        public ShippingStockupCalculatorLpnDecorator CalculatorLpn { get; set; }

        private string CustomerOrderId(string n)
        {
            // Takes the first view row under the key; an absent key throws KeyNotFoundException
            // and an empty list throws from First.
            return CustomerOrderDetailMap[n].First().SHIPPING_ORDER_ID;
        }
    }
}
