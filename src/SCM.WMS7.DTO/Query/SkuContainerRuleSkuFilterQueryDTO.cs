using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vscr_sku_filter_list row as the UI edits and lists it (registered against vscr_sku_filter_list with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuContainerRuleSkuFilterQueryDTO
    {
    }
}
