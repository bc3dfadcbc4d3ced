using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO.Edit.Move
{
    public static class OutboundConstText
    {
        /// <summary>Outbound order status codes (ORDER_STATUS_SC), the values of <see cref="OrderStatus"/>.</summary>
        public static class OrderStatusSC
        {
            public const int ALLOCATED = OrderStatus.Allocated;
            public const int FULLPICKED = OrderStatus.Picked;
        }
    }
}
