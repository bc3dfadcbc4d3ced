/*
 * Executor returned by the factory for the "EF" mode. Its constructor runs the shared base setup,
 * which opens a scope and preloads the batch's related order data.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderStatusUpdateEFExecutor : ShippingOrderStatusUpdateBaseExecutor, IShippingOrderStatusUpdateExecutor
    {
        public ShippingOrderStatusUpdateEFExecutor(ShippingOrderExecuteInfo executeInfo, ShippingOrderDataInfo dataInfo)
            : base(executeInfo, dataInfo)
        {
        }

        public List<ShippingOrderUpdateResult> Execute()
        {
            return null;
        }
    }
}
