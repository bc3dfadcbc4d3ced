using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_sum_sku_loc_list row as the UI edits and lists it (registered against v_sum_sku_loc_list with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VSumSkuLocListQueryDTO
    {
    }
}
