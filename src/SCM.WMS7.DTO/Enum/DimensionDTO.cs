/*
 * Three decimal measures, each 0 until set; decimal keeps base-10 fractions exact.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class DimensionDTO
    {
        public decimal Count { get; set; }
        public decimal Volume { get; set; }
        public decimal Weight { get; set; }
    }
}
