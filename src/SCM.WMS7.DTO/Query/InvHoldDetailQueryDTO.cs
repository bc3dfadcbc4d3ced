using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The inv_hold_detail row as the UI edits and lists it (registered against inv_hold_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvHoldDetailQueryDTO
    {
        public string HOLD_ID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
