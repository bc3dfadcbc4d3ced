/*
 * Updates many shipping orders to one status by splitting their ids into batches, giving each
 * batch an executor and running the executors through a runner. The constructor gathers everything
 * the executors share into one ShippingOrderExecuteInfo: context, warehouse, user, session id,
 * status step names and order status codes. Execute builds the batches and executors, then returns
 * the runner's combined results.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderStatusUpdateProcessor
    {
        private int batchSize;
        private int threadCount;
        private string mode;
        private IWmsWorkContext unityContainer;
        private List<string> shippingOrderIds;
        private int updateShippingOrderStatus;
        private ShippingOrderExecuteInfo executeInfo;

        /// <summary>
        /// Sets the orders to updatedStatus in pages of batchSize over threadCount threads, with
        /// the executor of the mode ("Sql" or "EF"), as the context's user in its warehouse.
        /// </summary>
        public ShippingOrderStatusUpdateProcessor(IWmsWorkContext unity, List<string> orderIds, int updatedStatus, int batchSize, int threadCount, string mode)
        {
            this.unityContainer = unity;
            this.shippingOrderIds = orderIds;
            this.updateShippingOrderStatus = updatedStatus;
            this.batchSize = batchSize;
            this.threadCount = threadCount;
            this.mode = mode;
            // Step names are keyed by SYS_CODE text, and the executors look them up with the
            // target status as a string.
            var opSteps = new SysCodeSetting("ExecuteOpStep", unity);
            this.executeInfo = new ShippingOrderExecuteInfo
            {
                UnityContainer = unity,
                CurrentWareHouse = unity.GetWh(),
                User = unity.User,
                UserSessionID = unity.Identity?.Ssid,
                ExecuteOpStepCode = opSteps.GetAllDetail().ToDictionary(n => n.SYS_CODE, n => opSteps.GetDetailName(n.SYS_CODE)),
                ShippingOrderStatusCode = new SysCodeSetting(SysCodeSetting.ORDER_STATUS, unity).GetAllDetail(),
                UpdatedShippingOrderStatus = updatedStatus
            };
        }

        private List<IShippingOrderStatusUpdateExecutor> GetExecutors()
        {
            List<ShippingOrderDataInfo> dataInfoList = new List<ShippingOrderDataInfo>();
            ShippingOrderDataInfo dataInfo = new ShippingOrderDataInfo();

            // Worked example: 10 ids, batchSize 0, threadCount 3. The size first becomes 10, then
            // ceil(10 / 3) = 4, giving batches of 4, 4 and 2. With batchSize 3 the batches are 3,
            // 3, 3 and 1, whatever the thread count.
            int pageSize = batchSize;
            if (batchSize == 0 || batchSize >= shippingOrderIds.Count)
            {
                pageSize = shippingOrderIds.Count;
            }

            if(pageSize == shippingOrderIds.Count && threadCount > 1)
            {
                pageSize = (int)Math.Ceiling((decimal)shippingOrderIds.Count / (decimal)threadCount);
            }

            int count = 0;
            // A full batch is closed just before the next id is added, and the last batch is added
            // after the final id, so a short last batch is kept. An empty id list gives no batches
            // and no executors.
            shippingOrderIds.ForEach(orderId =>
            {
                count++;
                if (dataInfo.ShippingOrderIds.Count == pageSize)
                {
                    dataInfoList.Add(dataInfo);
                    dataInfo = new ShippingOrderDataInfo();
                }
                dataInfo.ShippingOrderIds.Add(orderId);

                if (count == shippingOrderIds.Count)
                {
                    dataInfoList.Add(dataInfo);
                }
            });

            // All executors share the same executeInfo object.
            return dataInfoList.Select(data => ShippingOrderStatusUpdateExecutorFactory.GetExecutor(mode, executeInfo, data)).ToList();
        }

        public List<ShippingOrderUpdateResult> Execute()
        {
            return ShippingOrderStatusUpdateRunnerFactory.GetRunner(threadCount, GetExecutors()).Run();
        }
    }
}
