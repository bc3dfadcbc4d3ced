using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The shipping_status row as the UI edits and lists it (registered against shipping_status with AddModelDto in RegisterOraModel).
    /// </summary>
    /// <summary>A row of shipping_status: registered against shipping_status (RegisterOraModel), the DTO of its rows.</summary>
    public class ShippingStatusEditDTO
    {
        public string ORDER_ID { get; set; }
    }
}
