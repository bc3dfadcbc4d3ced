/*
 * Runs executors in rounds. Each round starts up to threadCount executors as tasks, waits for all
 * of them and appends their results in executor order before the next round starts. A threadCount
 * of 0 is run as 1.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderStatusUpdateThreadRunner : IShippingOrderStatusUpdateRunner
    {
        private int threadCount;
        private List<IShippingOrderStatusUpdateExecutor> executors;

        public ShippingOrderStatusUpdateThreadRunner(List<IShippingOrderStatusUpdateExecutor> executors, int threadCount = 1)
        {
            this.threadCount = threadCount;
            this.executors = executors;
        }

        private Task<List<ShippingOrderUpdateResult>> BuildTask(IShippingOrderStatusUpdateExecutor executor)
        {
            return Task.Run(() =>
            {
                return executor.Execute();
            });
        }

        private List<Task<List<ShippingOrderUpdateResult>>> BuildTasks(List<IShippingOrderStatusUpdateExecutor> executors)
        {
            return executors.Select(executor => BuildTask(executor)).ToList();
        }

        public List<ShippingOrderUpdateResult> Run()
        {
            List<ShippingOrderUpdateResult> results = new List<ShippingOrderUpdateResult>();
            while (executors.Count > 0)
            {
                // Example: 5 executors with threadCount 2 run as rounds of 2, 2 and 1.
                var currents = executors.Take(threadCount == 0 ? 1 : threadCount).ToList();
                var tasks = BuildTasks(currents);
                // Removes the started executors from the pending list. Except also drops any
                // duplicate references.
                executors = executors.Except(currents).ToList();
                // Blocks until every task of the round ends. An exception in an executor surfaces
                // here as an AggregateException.
                var result = Task.WhenAll(tasks).Result;
                results.AddRange(result.SelectMany(r => r).ToList());
            }
            return results;
        } 
    }
}
