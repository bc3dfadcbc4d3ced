/*
 * Describes one corner: its name, a nullable weight and an int layer count that defaults to 0.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class CornersInfoDTO
    {
        public string CORNER { get; set; }
        public decimal? CORNER_WEIGHT { get; set; }
        public int LAYER_COUNT { get; set; }
    }
}
