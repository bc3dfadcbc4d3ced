namespace SCM.WMS7.Service.Common
{
    public static class ENUM
    {
        /// <summary>The SKU attributes kept by the transport system (TMS7) that the allocation reads.</summary>
        public enum TMS7LotProperty
        {
            SerialNoEnable,
        }
    }
}
