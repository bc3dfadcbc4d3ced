using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UncompletedReplenishmentInvDTO
    {
        public decimal? INV_QTY { get; set; }
        public decimal? UNCOMPLETED_AVAILABLE_QTY { get; set; }
    }
}
