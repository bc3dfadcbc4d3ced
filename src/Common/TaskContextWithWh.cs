using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 内传参数处理类容
    /// </summary>
    public class TaskContextWithWh
    {
        /// <summary>
        /// Carries order context for tasks. The order id is either set directly or taken from a
        /// shipping order.
        /// </summary>
        private TaskContext taskContent;
        private WHConfigQueryDTO wh;
        private Quantum.Framework.IWmsWorkContext unity; //配置
        private string orderId;
        private shipping_order shippingOrder;  
         
        public string OrderId
        {
            get
            {
                return orderId;
            }
        }

        public shipping_order ShippingOrder
        {
            get
            {
                return shippingOrder;
            }
        }

        public WHConfigQueryDTO whDto
        {
            get
            {
                return wh;
            }
         
        }


        public void SetOrderId(string orderId)
        {
            this.orderId = orderId;
        }

        /// <summary>
        /// The order id is copied only for a non-null order. Passing null clears ShippingOrder but
        /// keeps the earlier OrderId.
        /// </summary>
        public void SetShippingOrderId(shipping_order shippingOrder)
        {
            this.shippingOrder = shippingOrder;
            if (this.shippingOrder != null) 
            {
                SetOrderId(this.shippingOrder.SHIPPING_ORDER_ID);
            }
            
        }
    }
}
