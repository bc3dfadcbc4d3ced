/*
 * IsCreateDeviceTask returns a bool. The stockup variant adds setters for a stockup_rule, a
 * shipping_order_detail and a vinventory row.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.FlagData
{
    public interface IFlagDataCreateDeviceTask
    {
        bool IsCreateDeviceTask();
    }

    public interface IFlagStockupCreateDeviceTask : IFlagDataCreateDeviceTask
    {
        void Init(stockup_rule rule);
        void SetProcessOrderDetail(shipping_order_detail detail);
        void SetInv(vinventory inv);
    }
}
