/*
 * Always returns the thread runner, whatever the thread count, and passes it the executors and
 * threadCount.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderStatusUpdateRunnerFactory
    {
        public static IShippingOrderStatusUpdateRunner GetRunner(int threadCount, List<IShippingOrderStatusUpdateExecutor> executor)
        {
            return new ShippingOrderStatusUpdateThreadRunner(executor, threadCount);
        }
    }
}
