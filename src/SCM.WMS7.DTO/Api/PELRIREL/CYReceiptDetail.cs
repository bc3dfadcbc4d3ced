/*
 * LINE_ID is a plain decimal that reads 0 when unset, while Qty stays null until given.
 */
namespace SCM.WMS7.DTO.Api.PELRIREL
{
    public class CYReceiptDetail
    {
        public decimal LINE_ID { get; set; }
        public string LotAttribute { get; set; }
        public decimal? Qty { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
