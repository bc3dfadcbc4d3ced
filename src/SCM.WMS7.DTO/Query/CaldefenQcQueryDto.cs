/*
 * Holds QC figures for a receipt: nullable QC and total quantities, a status code and a type.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CaldefenQcQueryDto
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public decimal? QC_QTY { get; set; }
        public string QC_STATUS_SC { get; set; }
        public decimal? QC_TOTAL_QTY { get; set; }
        public string QC_TYPE { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
