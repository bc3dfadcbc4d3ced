using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The operation_check_name_detail row as the UI edits and lists it (registered against operation_check_name_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class OperationCheckNameDetailQueryDTO
    {
    }
}
