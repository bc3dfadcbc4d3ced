/*
 * DoBeforeUpdateStatus receives one shipping_order_detail row and returns nothing.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ProcessHook
{
    public interface IOutboundProcessorHook
    {
        void DoBeforeUpdateStatus(shipping_order_detail detail);
    }
}
