/*
 * Records one weighing: id, optional date, weight, length, width, height and volume, all nullable.
 * Volume is stored as given, not computed from the three dimensions.
 */
using System;
namespace SCM.WMS7.DTO.Api.Garbetro
{
    public class AutomaticWeighingDTO
    {
        public DateTime? Date { get; set; }
        public decimal? Height { get; set; }
        public string ID { get; set; }
        public decimal? Length { get; set; }
        public decimal? Volume { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Width { get; set; }
    }
}
