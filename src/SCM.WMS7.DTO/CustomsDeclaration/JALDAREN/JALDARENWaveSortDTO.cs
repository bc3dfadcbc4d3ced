/*
 * Ties a shipping order to a wave through LINE_ID, an int that is not nullable.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public class JALDARENWaveSortDTO
    {
        public int LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
