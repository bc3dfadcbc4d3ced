/*
 * One stock-up line holding case and sort numbers, SKU ID and name, a nullable quantity and
 * SSD_UDF1.
 */
namespace SCM.WMS7.DTO.Api.ZenbeLor
{
    public class ExecStockupDto
    {
        public string CASE_NO { get; set; }
        public decimal? QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SORT_NO { get; set; }
        public string SSD_UDF1 { get; set; }
    }
}
