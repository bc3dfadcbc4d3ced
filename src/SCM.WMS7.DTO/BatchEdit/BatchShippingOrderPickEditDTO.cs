using System;

namespace SCM.WMS7.DTO.BatchEdit
{
    /// <summary>
    /// A the edit DTO ShippingOrderPickEditDTO row as the batch edit sends it (registered against ShippingOrderPickEditDTO with AddModelDto):
    /// the fields named in the field list are compared with and copied to the stored row.
    /// </summary>
    public class BatchShippingOrderPickEditDTO
    {
    }
}
