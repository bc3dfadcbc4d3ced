using System.Collections.Generic;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A shipping order sent for update, with its lines (each marked new or update).</summary>
    public class BRINEZOOrderEditDTO : ShippingOrderEditDTO
    {
        public List<BRINEZOOrderDetailEditDTO> brinezoDetails { get; set; }
    }
}
