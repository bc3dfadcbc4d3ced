/*
 * One export document line: SKU id and name plus nullable amount, customs value and weight in
 * kilograms, where null means no value was given.
 */
namespace SCM.WMS7.DTO.Print
{
    public class ExportDocumentDTO
    {
        public decimal? Amount { get; set; }
        public decimal? CUSTOMS_VALUE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? WEIGHT_IN_KG { get; set; }
    }
}
