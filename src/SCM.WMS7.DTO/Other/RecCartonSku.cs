/*
 * Holds a carton SKU's ORIGINAL_QTY, SGROSS_WGT, SVOLUME and VOLUME, each nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class RecCartonSku
    {
        public decimal? ORIGINAL_QTY { get; set; }
        public decimal? SGROSS_WGT { get; set; }
        public decimal? SVOLUME { get; set; }
        public decimal? VOLUME { get; set; }
    }
}
