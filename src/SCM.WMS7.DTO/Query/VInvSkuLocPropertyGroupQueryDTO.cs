using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vinv_sku_loc_propertygroup row as the UI edits and lists it (registered against vinv_sku_loc_propertygroup with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VInvSkuLocPropertyGroupQueryDTO
    {
    }
}
