namespace SCM.WMS7.DTO.Api
{
    /// <summary>A carton's scanned weight and waybill number (the packing carton it belongs to, by its key).</summary>
    public class ScanCartonWeightDto
    {
        public string CARTON_NO { get; set; }
        public decimal GROSS_WGT { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
