namespace SCM.WMS7.DTO.Print
{
    public class ExportDocumentDTO
    {
        public string Amount { get; set; }
        public int CUSTOMS_VALUE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WEIGHT_IN_KG { get; set; }
    }
}
