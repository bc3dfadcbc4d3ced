using System;
namespace SCM.WMS7.DTO.Query
{
    public class InvHoldQueryDTO
    {
        public DateTime? HOLD_DATE { get; set; }
        public int HOLD_DAYS { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
    }
}
