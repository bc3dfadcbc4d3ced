/*
 * Holds carrier info for a load; TOTAL_GROSS_WGT is non-nullable here, so an unset value reads 0.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LoadOrderCarrierInfoEditDTO
    {
        public decimal? INSURED_AMOUNT { get; set; }
        public decimal TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_LOAD_CASE_QTY { get; set; }
        public string TRANSPORT_MODE { get; set; }
    }
}
