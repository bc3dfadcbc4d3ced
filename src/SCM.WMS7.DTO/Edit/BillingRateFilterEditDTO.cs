using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The billing_rate_filter row as the UI edits and lists it (registered against billing_rate_filter with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BillingRateFilterEditDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public int LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public string RATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
