using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vinventory_udf_move row as the UI edits and lists it (registered against vinventory_udf_move with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvQueryWithCaseDTO
    {
    }
}
