namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    /// <summary>The stock an urgent shipment is taken from: its SKU, case, LPN, external lot and lot attribute 1.</summary>
    public class UrgentShippingInventorySearchDTO
    {
        public string CASE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
