using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The qc_detail_result row as the UI edits and lists it (registered against qc_detail_result with AddModelDto in RegisterOraModel).
    /// </summary>
    public class QcDetailResultQueryDTO
    {
    }
}
