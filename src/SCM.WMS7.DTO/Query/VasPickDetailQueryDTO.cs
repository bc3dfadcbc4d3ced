using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasPickDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal HAVDOVER_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? VASED_QTY { get; set; }
    }
}
