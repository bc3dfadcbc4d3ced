/*
 * Identifies one line by its transfer id and a nullable decimal line id.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Dorletix
{
    public class InvOtransferLineDTO
    {
        public decimal? LINE_ID { get; set; }
        public string OTRANSFER_ID { get; set; }
    }
}
