using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public partial class ShippingOrderStatusUpdateSqlExecutor : ShippingOrderStatusUpdateBaseExecutor, IShippingOrderStatusUpdateExecutor
    {
        public ShippingOrderStatusUpdateSqlExecutor(ShippingOrderExecuteInfo executeInfo, ShippingOrderDataInfo dataInfo)
            : base(executeInfo, dataInfo)
        {
        }

        /// <summary>
        /// Only failures are added to results; an order that commits adds nothing, and a failure
        /// with an empty message is dropped.
        /// </summary>
        public List<ShippingOrderUpdateResult> Execute()
        {
            UserLogin();

            var results = new List<ShippingOrderUpdateResult>();
            foreach (var orderId in dataInfo.ShippingOrderIds)
            {
                var result = new ShippingOrderUpdateResult();
                Commit(() =>
                {
                    UpdateShippingOrderStatus(orderId); 
                }, (errorMessage) =>
                {
                    if(!string.IsNullOrEmpty(errorMessage))
                    {
                        result.IS_OK = false;
                        result.MESSAGE = BuildErrorMessage(orderId, errorMessage);
                        results.Add(result);
                    }
                });
            }
            // The scope is disposed after the last order, so the executor cannot run a second
            // time.
            unityContainerScope.Dispose();
            return results;
        }
    }
}
