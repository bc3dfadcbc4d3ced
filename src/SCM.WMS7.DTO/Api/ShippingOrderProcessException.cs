namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// An outbound order cannot go on with the current step. ThrowReAllocateException is raised
    /// when the order has to be allocated again first (its picks have reached the highest pick
    /// status allowed for allocating).
    /// </summary>
    public class ShippingOrderProcessException : global::System.Exception
    {
        public ShippingOrderProcessException()
        {
        }

        public ShippingOrderProcessException(string message) : base(message)
        {
        }

        public ShippingOrderProcessException(string message, global::System.Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>The order the exception is about.</summary>
        public string ShippingOrderId { get; set; }

        /// <summary>Whether the order has to be allocated again.</summary>
        public bool IsReAllocate { get; set; }

        public static void ThrowReAllocateException(string shippingOrderId)
        {
            throw new ShippingOrderProcessException("The shipping order " + shippingOrderId + " must be allocated again.")
            {
                ShippingOrderId = shippingOrderId,
                IsReAllocate = true,
            };
        }
    }
}
