using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>An order of an order-line action request: the order (read as OrderId or ShippingOrderId) and its lines.</summary>
    public class OrderDetailActionOrder
    {
        public string OrderId { get; set; }

        /// <summary>Same as <see cref="OrderId"/>.</summary>
        public string ShippingOrderId
        {
            get { return OrderId; }
            set { OrderId = value; }
        }

        public List<decimal> LineIds { get; set; }
    }
}
