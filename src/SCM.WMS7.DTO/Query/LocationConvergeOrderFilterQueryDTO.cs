using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The location_converge_order_filter row as the UI edits and lists it (registered against location_converge_order_filter with AddModelDto in RegisterOraModel).
    /// </summary>
    public class LocationConvergeOrderFilterQueryDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
