using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The wave_lpn_plan_detail row as the UI edits and lists it (registered against wave_lpn_plan_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class WaveLpnPlanDetailEditDto
    {
    }
}
