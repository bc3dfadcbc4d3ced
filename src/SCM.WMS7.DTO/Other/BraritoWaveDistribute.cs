/*
 * Bundles customer rows to add, customer rows to update and pick detail rows; each list stays null
 * until a caller sets it.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class BraritoWaveDistribute
    {
        public List<DistributeCustomerQueryDTO> AddDisCustomers { get; set; }
        public List<ShippingPickDetailQueryDTO> PickDatas { get; set; }
        public List<DistributeCustomerQueryDTO> UpdateDisCustomers { get; set; }
    }
}
