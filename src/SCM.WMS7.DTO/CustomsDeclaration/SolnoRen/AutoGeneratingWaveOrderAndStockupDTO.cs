/*
 * Gives a wave template and a zone id as strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class AutoGeneratingWaveOrderAndStockupDTO
    {
        public string WAVE_TEMPLATE { get; set; }
        public string ZONE_ID { get; set; }
    }
}
