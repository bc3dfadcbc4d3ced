/*
 * Makes the shipping order the grouping key. Id is the first order id in the task's ORDER_ID. No
 * join is needed, because the detail table already holds ORDER_ID, which both the filter and the
 * select use.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 出库单维度
    /// </summary>
    public class OrderDimension : DimensionBase
    {
        /// <summary>
        /// 维度标识
        /// </summary>
        protected override string Dimension => ExitAssignDimension.Order.OrdinalCode();

        /// <summary>
        /// ID
        /// </summary>
        public override string Id => ShippingOrderId;

        public OrderDimension(IWmsWorkContext unity) : base(unity){

        }

        protected override string BuildInnerJoin()
        {
            return null;
        }

        protected override string BuildSqlWhere()
        {
            // The filter matches task details carrying the same order id as this task.
            return $" AND ditd.{nameof(device_interactive_task_detail.ORDER_ID)}=@Id";
        }

        protected override string BuildSelect()
        {
            // The select returns the detail order id as Id, so locations are counted per distinct
            // order.
            return $", ditd.{nameof(device_interactive_task_detail.ORDER_ID)} AS Id";
        }
    }
}
