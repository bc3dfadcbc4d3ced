using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_inv_count_plan row as the UI edits and lists it (registered against v_inv_count_plan with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvCountPlanQueryDTO
    {
    }
}
