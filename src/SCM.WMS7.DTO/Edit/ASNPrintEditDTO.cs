/*
 * Pairs a receipt id with an ASN_PRINT string value.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ASNPrintEditDTO
    {
        public string ASN_PRINT { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
