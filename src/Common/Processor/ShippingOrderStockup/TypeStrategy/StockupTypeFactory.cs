/*
 * Chooses the stockup strategy: a null type gets the pass-through strategy, and any set value gets
 * the LPN merge-and-sort strategy.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.ShippingOrderStockup.TypeStrategy
{
    public static class StockupTypeFactory
    {
        public static IStockupTypeProcess CreateInstance(StockupOptionType? type)
        {
            if (!type.HasValue)
            {
                return new NullStockupTypeProcess();
            }

            return new LpnStockupTypeProcess();
        }
    }
}
