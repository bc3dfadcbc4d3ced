// Stand-in for the warehouse control system (WCS) that commands the warehouse's machines
// (SCM.WMS7.DTO.Setup.IWarehouseControlService, which the tree declares and nothing implements): a plain stand-in.
// The release of an order's picks after its allocation is cancelled (OutboundInfoService.25) is kept in
// SCM.StandIns.SuiteStore as a WarehouseControlRelease, and the order id is answered back; the host registers it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SCM.StandIns;
using SCM.WMS7.DTO.Setup;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Host
{
    public class WarehouseControlStandIn : IWarehouseControlService
    {
        public Task<object> SendCancelAllocateReleaseAsync(string shippingorderid, List<shipping_pick_detail> successPickDetails)
        {
            SuiteStore.Put(new WarehouseControlRelease
            {
                ShippingOrderId = shippingorderid,
                PickIds = (successPickDetails ?? new List<shipping_pick_detail>()).Select(p => p.PICK_ID).ToList(),
                Time = DateTime.Now
            });
            return Task.FromResult<object>(shippingorderid);
        }
    }

    /// <summary>An order's picks released to the warehouse control system.</summary>
    public class WarehouseControlRelease
    {
        public string ShippingOrderId { get; set; }
        public List<string> PickIds { get; set; }
        public DateTime Time { get; set; }
    }
}
