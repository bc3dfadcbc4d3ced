/*
 * Makes the customer of the task's shipping order the grouping key for shipping port location
 * assignment. The customer id is read lazily from the shipping_trade_partner row keyed by the
 * first order id of the task, then cached. The SQL fragments join SHIPPING_TRADE_PARTNER to the
 * task details on order id. They filter on, and select, the customer id, so counts and reuse are
 * per customer.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 客户维度
    /// </summary>
    public class CustomerDimension : DimensionBase
    {
        /// <summary>
        /// 缓存客户
        /// </summary>
        private string customerId;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public CustomerDimension(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 账户ID
        /// </summary>
        private string CustomerId
        {
            get
            {
                // Only a non-null result is cached. If the lookup yields null, it is repeated on
                // every access. Once found, the value is kept for the life of the instance.
                if (customerId == null)
                {
                    customerId = repo.GetByID<shipping_trade_partner>(ShippingOrderId)?.CUSTOMER_ID;
                }

                return customerId;
            }
        }

        /// <summary>
        /// 维度标识
        /// </summary>
        protected override string Dimension => ExitAssignDimension.Customer.OrdinalCode();

        /// <summary>
        /// ID
        /// </summary>
        public override string Id => CustomerId;

        /// <summary>
        /// 内联
        /// </summary>
        /// <returns></returns>
        protected override string BuildInnerJoin()
        {
            // Task detail rows are matched to trade partner rows through the detail ORDER_ID.
            return $" INNER JOIN SHIPPING_TRADE_PARTNER stp ON ditd.ORDER_ID = stp.{nameof(shipping_trade_partner.SHIPPING_ORDER_ID)}";
        }

        /// <summary>
        /// SQL条件
        /// </summary>
        /// <returns></returns>
        protected override string BuildSqlWhere()
        {
            // @Id is bound to this instance's customer id by GetShippingPortLoc.
            return $" AND stp.{nameof(shipping_trade_partner.CUSTOMER_ID)}=@Id";
        }

        protected override string BuildSelect()
        {
            // The column is aliased as Id, so each count row carries the customer that occupies
            // the location.
            return $", stp.{nameof(shipping_trade_partner.CUSTOMER_ID)} AS Id";
        }
    }
}
