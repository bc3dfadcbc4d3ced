using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The og_report row as the UI edits and lists it (registered against og_report with AddModelDto in RegisterOraModel).
    /// </summary>
    /// <summary>A row of og_report: registered against og_report (RegisterOraModel), the DTO of its rows.</summary>
    public class OgReportQueryDTO
    {
        public string OUTGOING_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
