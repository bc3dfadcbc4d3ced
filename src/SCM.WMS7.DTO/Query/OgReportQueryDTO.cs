using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The og_report row as the UI edits and lists it (registered against og_report with AddModelDto in RegisterOraModel).
    /// </summary>
    public class OgReportQueryDTO
    {
    }
}
