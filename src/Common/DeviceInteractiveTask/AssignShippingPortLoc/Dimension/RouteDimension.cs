/*
 * Makes the transport route of the task's shipping order the grouping key. The route is read
 * lazily from the shipping_transport row keyed by the first order id, then cached. The SQL
 * fragments join SHIPPING_TRADE_PARTNER's counterpart, SHIPPING_TRANSPORT, to the task details by
 * order id. They filter on, and select, ROUTE, so tasks whose orders share a route share or count
 * against the same location.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 路线维度
    /// </summary>
    public class RouteDimension : DimensionBase
    {
        /// <summary>
        /// 缓存路线
        /// </summary>
        private string route;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public RouteDimension(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 路线
        /// </summary>
        private string Route
        {
            get
            {
                // A null route is not cached, so the lookup repeats until a value is found. Once
                // found, the value is kept for the life of the instance.
                if (route == null)
                {
                    route = repo.GetByID<shipping_transport>(ShippingOrderId)?.ROUTE;
                }

                return route;
            }
        }

        /// <summary>
        /// 维度标识
        /// </summary>
        protected override string Dimension => ExitAssignDimension.Route.OrdinalCode();

        /// <summary>
        /// ID
        /// </summary>
        public override string Id => Route;

        /// <summary>
        /// 内联
        /// </summary>
        /// <returns></returns>
        protected override string BuildInnerJoin()
        {
            // Task details are linked to transport rows through the detail ORDER_ID.
            return $" INNER JOIN SHIPPING_TRANSPORT st ON ditd.ORDER_ID = st.{nameof(shipping_transport.SHIPPING_ORDER_ID)}";
        }

        /// <summary>
        /// SQL条件
        /// </summary>
        /// <returns></returns>
        protected override string BuildSqlWhere()
        {
            // @Id carries this task's route, so only tasks on the same route match.
            return $" AND st.{nameof(shipping_transport.ROUTE)}=@Id";
        }

        protected override string BuildSelect()
        {
            return $", st.{nameof(shipping_transport.ROUTE)} AS Id";
        }
    }
}
