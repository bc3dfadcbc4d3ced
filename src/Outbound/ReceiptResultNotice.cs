namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// The outbound-status notice sent back to the seller's system.
    /// </summary>
    public class ReceiptResultNotice
    {
        /// <summary>The seller's unit (the warehouse's store id).</summary>
        public string SellerUnitCode { get; set; }

        /// <summary>The kind of notice.</summary>
        public string ReqType { get; set; }
    }
}
