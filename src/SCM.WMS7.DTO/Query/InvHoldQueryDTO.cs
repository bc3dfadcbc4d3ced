using System;
namespace SCM.WMS7.DTO.Query
{
    public class InvHoldQueryDTO
    {
        public DateTime? HOLD_DATE { get; set; }
        public int HOLD_DAYS { get; set; }
    }
}
