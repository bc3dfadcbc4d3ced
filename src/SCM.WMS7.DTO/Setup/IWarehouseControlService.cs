/*
 * Declares one async method that takes a shipping order ID and a list of shipping_pick_detail rows
 * and returns a Task of object.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Setup
{
    public interface IWarehouseControlService
    {
        System.Threading.Tasks.Task<object> SendCancelAllocateReleaseAsync(string shippingorderid, List<shipping_pick_detail> successPickDetails);
    }
}
