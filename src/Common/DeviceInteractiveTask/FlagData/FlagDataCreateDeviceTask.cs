/*
 * IFlagDataCreateDeviceTask answers whether a device task is to be created. Its stockup variant is
 * given a stockup rule, a shipping order detail and an inventory row to decide from.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ModelService.DeviceTaskRuleServicePart;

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
