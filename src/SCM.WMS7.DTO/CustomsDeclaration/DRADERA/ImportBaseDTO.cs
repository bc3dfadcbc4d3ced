namespace SCM.WMS7.DTO.CustomsDeclaration.DRADERA
{
    /// <summary>The fields every imported row carries: SKU, owner, vendor, customer and the row's GUID.</summary>
    public class ImportBaseDTO
    {
        public string SKU_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string GUID { get; set; }
    }
}
