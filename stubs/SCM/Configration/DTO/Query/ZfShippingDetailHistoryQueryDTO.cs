// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class ZfShippingDetailHistoryQueryDTO
    {
        public string SKU_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string FACTORY_NAME { get; set; }
        public string VENDOR_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SKU_UDF1 { get; set; }
    }
}
