namespace SCM.WMS7.DTO.Enum
{
    public class DimensionDTO
    {
        public int Count { get; set; }
        public decimal? Volume { get; set; }
        public decimal? Weight { get; set; }
    }
}
