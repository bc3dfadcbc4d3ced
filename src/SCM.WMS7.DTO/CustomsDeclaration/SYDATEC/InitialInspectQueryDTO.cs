/*
 * Gives a receipt id and its nullable initial inspection quantity.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SYDATEC
{
    public class InitialInspectQueryDTO
    {
        public decimal? InitialInspectQty { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
