using System;
namespace SCM.WMS7.DTO.Api.Garbetro
{
    public class AutomaticWeighingDTO
    {
        public DateTime? Date { get; set; }
        public int Height { get; set; }
        public string ID { get; set; }
        public int Length { get; set; }
        public int Volume { get; set; }
        public int Weight { get; set; }
        public int Width { get; set; }
    }
}
