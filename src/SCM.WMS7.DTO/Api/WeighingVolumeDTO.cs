/*
 * Weight and dimensions of one item; WEIGHT is non-nullable and reads 0 if unset, while volume,
 * length, width and height may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WeighingVolumeDTO
    {
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal WEIGHT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
