using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 内传参数处理类容
    /// </summary>
    public class TaskContextWithWh : SCM.WMS7.DTO.IntegrationConfiguration.ITaskContext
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

        public TaskContextWithWh(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.wh = unity?.GetWh();
            this.__WHSEID = unity?.GetWhGid();
            // The tenant and user are captured while the request's login context is available.
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            TenentCode = loginUser?.TTID;
            UserID = loginUser?.UserID;
        }

        /// <summary>The tenant of the user the task was made for.</summary>
        public string TenentCode { get; }

        /// <summary>The user the task was made for.</summary>
        public string UserID { get; }

        /// <summary>
        /// The work context the task was made from.
        /// </summary>
        public Quantum.Framework.IWmsWorkContext Unity
        {
            get
            {
                return unity;
            }
        }

        /// <summary>
        /// The warehouse (WH_GID) of the work context the task was made from.
        /// </summary>
        public string __WHSEID { get; }

        /// <summary>
        /// Makes the work context of the running background task work in the warehouse of the
        /// context the task was made from (the scoped task already carries its session and user).
        /// </summary>
        public void SetTaskContext()
        {
            var current = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>();
            if (current != null && !string.IsNullOrEmpty(__WHSEID) && current.GetWhGid() != __WHSEID)
            {
                current.SetWhGid(__WHSEID);
            }
        }

         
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

        /// <summary>The warehouse model the task was made from (whDto).</summary>
        public WHConfigQueryDTO Model => wh;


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
