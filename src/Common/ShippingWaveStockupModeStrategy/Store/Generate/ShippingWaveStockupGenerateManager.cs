using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Applications;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// Creates the stock-up generator of a wave: the given lines wrapped in every decorator of
    /// this folder; each decorator checks its own template switch and passes the lines on when it
    /// is off.
    /// </summary>
    public class ShippingWaveStockupGenerateManager
    {
        public ShippingWaveStockupGenerateManager()
        {
        }

        /// <summary>
        /// The generator chain over details: case/piece split, low-turnover SKUs, location
        /// converge, container pick areas, LPN split, sampling. The total-pick container decorator
        /// is not chained: the template code it waits for (LpnTaskConstraint) is known nowhere.
        /// </summary>
        public static ShippingWaveStockupGenerateAbstract CreateInstance(IWmsWorkContext unity, wave_template template, List<customer> customers,
            Dictionary<string, List<v_shipping_detail_list>> customerOrderDetailMap, Dictionary<string, decimal> lineIdMap, List<shipping_stockup_detail> details)
        {
            var none = new ShippingWaveStockupGenerateNone(unity)
            {
                Template = template,
                Customers = customers,
                CustomerOrderDetailMap = customerOrderDetailMap,
                LineIdMap = lineIdMap
            };
            none.SetDetails(details);
            ShippingWaveStockupGenerateAbstract generate = none;
            var decorators = new ShippingWaveStockupGenerateDecorator[]
            {
                new ShippingStockupCalculatorCaseOrPieceDecorator(unity),
                new ShippingStockupCalculatorLowTurnoverSkuDecorator(unity),
                new ShippingStockupCalculatorLocConvergeDecorator(unity),
                new ShippingStockupCalculateToLpnPickAreaDecorator(unity),
                new ShippingStockupCalculatorLpnDecorator(unity),
                new ShippingStockupCalculatorSampledDecorator(unity)
            };
            foreach (var decorator in decorators)
            {
                decorator.SetDecorated(generate);
                decorator.LineIdMap = lineIdMap;
                generate = decorator;
            }
            return generate;
        }
    }
}
