/*
 * Builds the standard dispatcher as a composite of two chains: the batch dispatcher wrapped by the
 * outbound-return location limit decorator, and the sequential dispatcher wrapped by the
 * double-location decorator.
 */
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Decorator;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher
{
    public class DefaultDispatcher : CompositeDispatcher
    {
        public DefaultDispatcher(BatchDispatcher batchDispatcher, SequentialDispatcher sequentialDispatcher,
            DoubleLocDecoratorDispatcher doubleLocDispatcher, OutBoundReturnLocLimitDecoratorDispatcher outBoundReturnLocLimitDispatcher)
        {
            doubleLocDispatcher.SetDecorated(sequentialDispatcher);
            outBoundReturnLocLimitDispatcher.SetDecorated(batchDispatcher);
            //按属性重定义设备任务表中的TaskJob之间的关联约束
            AddDispatcher(outBoundReturnLocLimitDispatcher);
            // Added second, so this chain's task IDs follow the limit chain's IDs in the combined
            // list.
            AddDispatcher(doubleLocDispatcher);
        }
    }
}
