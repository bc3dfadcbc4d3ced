using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The batch_edit_field row as the UI edits and lists it (registered against batch_edit_field with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BatchEditFieldEditDTO
    {
    }
}
