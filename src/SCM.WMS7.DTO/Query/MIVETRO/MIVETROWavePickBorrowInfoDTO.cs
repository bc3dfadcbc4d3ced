/*
 * Pairs a customer and its name with a non-nullable quantity that is available to borrow.
 */
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickBorrowInfoDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal AVAILABLE_BORROW_QTY { get; set; }
    }
}
