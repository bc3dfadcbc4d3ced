namespace SCM.WMS7.Service.Outbound
{
    public static class OutboundConstant
    {
        /// <summary>The name of the lock held while a shipping order is shipped.</summary>
        public const string SHIPPING_LOCK = "SHIPPING_LOCK";
    }
}
