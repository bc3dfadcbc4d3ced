/*
 * Declares allocation for one shipping order detail that returns allocation inventory data; qty is
 * optional and defaults to null.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    public interface IAllocateDataProcessor
    {

        List<AllocateInvData> Allocate(shipping_order_detail detail, decimal? qty = null);
    }

}
