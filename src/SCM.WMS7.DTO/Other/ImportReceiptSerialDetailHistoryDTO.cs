/*
 * Pairs a SKU id with one serial number for import.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ImportReceiptSerialDetailHistoryDTO
    {
        public string SKU_ID { get; set; }
        public string SERIAL_NO { get; set; }
    }
}
