using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The shipping_status row as the UI edits and lists it (registered against shipping_status with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ShippingStatusEditDTO
    {
    }
}
