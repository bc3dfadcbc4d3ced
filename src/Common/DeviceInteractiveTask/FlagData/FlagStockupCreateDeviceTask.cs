/*
 * Decides, for one shipping order detail under a stockup rule, whether a device task should be
 * created. Init reads the rule's generate flag and, when the flag is set and a constraint ID is
 * given, configures the constraint matcher for shipping-order and location data. The Set methods
 * record the detail and register its order, SKU and inventory location with shared caches, and
 * IsCreateDeviceTask then runs the match on the recorded detail.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConstraintMatch;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.FlagData
{
    public class FlagStockupCreateDeviceTask : IFlagStockupCreateDeviceTask, IFlagDataCreateDeviceTask
    {
        private readonly IConstraintMatchManager constraintMatchManager;
        private readonly CacheShippingOrderRelatedData relatedData;
        private readonly CacheOwnerInfo ownerInfo;
        private readonly CacheLocationData locData;
        private bool isCreateDeviceTask;
        private shipping_order_detail detail;

        public FlagStockupCreateDeviceTask(IConstraintMatchManager constraintMatchManager, 
            CacheShippingOrderRelatedData relatedData, CacheOwnerInfo ownerInfo, CacheLocationData locData)
        {
            this.constraintMatchManager = constraintMatchManager;
            this.relatedData = relatedData;
            this.ownerInfo = ownerInfo;
            this.locData = locData;
        }

        public void Init(stockup_rule rule)
        {
            // Only the exact value "Y" turns generation on; null, lowercase or any other value
            // leaves it off.
            isCreateDeviceTask = rule.IS_GENERATE_DEVICE_TASK == "Y";

            if (!isCreateDeviceTask || string.IsNullOrEmpty(rule.DEVICE_TASK_CONSTRAINTS_ID))
                return;

            constraintMatchManager.SetDetails(rule.DEVICE_TASK_CONSTRAINTS_ID, new[] { "SHIPPING_ORDER", "LOCATION" });
        }

        public void SetProcessOrderDetail(shipping_order_detail detail)
        {
            this.detail = detail;
            relatedData.Register(detail.SHIPPING_ORDER_ID);
            // The SKU's own owner takes precedence, and the order line's owner is used only when
            // SKU_OWNER_ID is null.
            ownerInfo.RegisterSku(detail.SKU_OWNER_ID ?? detail.OWNER_ID, detail.SKU_ID);
        }

        public void SetInv(vinventory inv)
        {
            locData.Register(inv.LOC);
        }

        public bool IsCreateDeviceTask()
        {
            if (!isCreateDeviceTask) return false;

            // Relies on SetProcessOrderDetail having run first, since the match reads the stored
            // detail.
            return IsMatch();
        }

        private bool IsMatch()
        {
            return constraintMatchManager.IsMatch(detail);
        }
    }
}
