/*
 * Executor that updates its batch one order at a time through database sql. Execute logs in the
 * executeInfo user and then runs each order's update in its own Commit transaction. One failing
 * order is rolled back while the others keep their changes.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public partial class ShippingOrderStatusUpdateSqlExecutor : ShippingOrderStatusUpdateBaseExecutor, IShippingOrderStatusUpdateExecutor
    {
        public ShippingOrderStatusUpdateSqlExecutor(ShippingOrderExecuteInfo executeInfo, ShippingOrderDataInfo dataInfo)
            : base(executeInfo, dataInfo)
        {
        }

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
                    // Only failures that have a message are added, so the returned list names the
                    // orders that failed. Orders that succeeded add no entry.
                    if(!string.IsNullOrEmpty(errorMessage))
                    {
                        result.IS_OK = false;
                        result.MESSAGE = BuildErrorMessage(orderId, errorMessage);
                        results.Add(result);
                    }
                });
            }
            // Disposes the scope created in the base constructor after the last order has been
            // handled.
            unityContainerScope.Dispose();
            return results;
        }

        /// <summary>
        /// Checks the order (it exists and may move to the target status), sets the status of the
        /// order, its lines and picks through the database's UpdateShippingOrderStatus sql, then
        /// records the operation and the event logs. A failed check throws, so Commit rolls back
        /// and reports the message.
        /// </summary>
        private void UpdateShippingOrderStatus(string orderId)
        {
            string errorMessage = null;
            var order = relatedDataInfo.ShippingOrderList.FirstOrDefault(o => o.SHIPPING_ORDER_ID == orderId);
            if (!CheckOrderIsExsits(orderId, order, ref errorMessage) || !CheckOrderIsValidity(orderId, order, ref errorMessage))
            {
                CheckFailed = true;
                throw new BusinessException(errorMessage);
            }
            // The sql implementation is resolved by the database type of the context. The cancel
            // and close flags are set from the target status.
            unityContainer.Resolve<IOutboundSql>(CommonMethod.GetDatabaseType(unityContainer)).UpdateShippingOrderStatus(new UpdateShippingOrderStatusParam
            {
                OrderId = orderId,
                UpdatedStatus = updatedStatus,
                UpdateStockup = true,
                IsCancel = updatedStatus == CommonStatus.Cancelled,
                IsClosed = updatedStatus == CommonStatus.Closed
            });
            // The in-memory order gets the new status so that the operation entry and the event
            // logs written next carry it.
            order.ORDER_STATUS_SC = updatedStatus;
            InsertOperation(orderId);
            InsertEventLog(order);
            InsertOMSOrderStatusUpdateEventLog(order);
        }
    }
}
