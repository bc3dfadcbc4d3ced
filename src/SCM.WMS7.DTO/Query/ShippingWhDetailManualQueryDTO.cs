using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vinventory_udf_shipping row as the UI edits and lists it (registered against vinventory_udf_shipping with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ShippingWhDetailManualQueryDTO
    {
    }
}
