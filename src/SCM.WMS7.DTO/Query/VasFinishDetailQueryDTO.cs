using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasFinishDetailQueryDTO
    {
        public decimal? PUTAWAY_QTY { get; set; }
        public decimal? VASED_QTY { get; set; }
    }
}
