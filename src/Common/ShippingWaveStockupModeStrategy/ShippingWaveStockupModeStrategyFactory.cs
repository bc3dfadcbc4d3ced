/*
 * Picks the stockup strategy for a wave from its mode string and system setting switches. STORE
 * can give one of three classes depending on two switches. SKU, RALDATRO and the fallback order
 * strategy get the caller's options, while STORE and STORELIMITPIECELOC strategies are built
 * without them.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Customized.SYVITIX;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Customized.Jalvavia;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public class ShippingWaveStockupModeStrategyFactory
    {
        public static IShippingWaveStockupModeStrategy Build(string mode, IWmsWorkContext unity, WaveStockupOptions options)
        {
            // STORE checks SYS-10151 before the SYVITIX switch, so when both are on, the standard
            // multi-lot strategy wins.
            if (mode == "STORE")
            {
                if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10151"))
                {
                    return new ShippingWaveStoreMulitLotStockupStrategy(unity);
                }

                if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-SYVITIX-10001"))
                {
                    return new SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Customized.SYVITIX.ShippingWaveStoreMulitLotStockupStrategy(unity);
                }
                return new ShippingWaveStoreStockupStrategy(unity);
            }
            else if (mode == "SKU")
            {
                return new ShippingWaveSkuStockupStrategy(unity).SetOptions(options);
            }else if (mode == "RALDATRO")
            {
                return new ShippingWaveZALMEZOStockupStrategy(unity).SetOptions(options);
            }else if (mode == "STORELIMITPIECELOC")
            {
                // This strategy gets only the work context; options are not applied.
                return new Customized.Jalvavia.ShippingWaveStoreMulitLotLimitPieceLocStockupStrategy(unity);
            }
            else
            {
                // Modes are matched by exact, case-sensitive equality, so any unmatched value,
                // including null or different casing, falls back to the order strategy.
                return new ShippingWaveOrderStockupStrategy(unity).SetOptions(options);
            }
        }
    }
}
