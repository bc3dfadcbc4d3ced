/*
 * Runs allocation, picking and shipping for one shipping order in a single call. Init prepares the
 * three injected processors: allocation gets its own options object built from the caller's, while
 * pick and shipping share the caller's options and are set to ignore status. Each of the three has
 * SkipStep set to Shipping. Exceute registers the order in the cached related data and rejects it
 * when it has no details or no line with available quantity. It then gives allocation either the
 * caller's pick-detail list or a map from line to quantity, and feeds the pick details that
 * allocation produced into pick and then shipping.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business.V20200620;
using SCM.WMS7.Service.Common.ExtendsMethod;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Shipping;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 一键发货执行器
    /// </summary>
    public class OneClickShippingProcess : IOneClickShippingProcess, IProcessor
    {
        private CacheShippingOrderRelatedData shippingRelatedData;
        private AllocationProcessor allocationProc;
        private PickProcessor pickProc;
        private ShippingProcessor shippingProc;

        /// <summary>
        /// Caller-supplied map from order line ID to quantity; when it is null, GetProcessData
        /// builds one from the order details.
        /// </summary>
        private Dictionary<decimal, decimal?> lineData;
        /// <summary>
        /// Optional explicit pick-detail list; when it is non-empty it takes precedence over
        /// lineData.
        /// </summary>
        List<ShippingPickDetailQueryDTO> processData;

        public OneClickShippingProcess(CacheShippingOrderRelatedData shippingRelatedData, AllocationProcessor allocationProc, PickProcessor pickProc, ShippingProcessor shippingProc)
        {
            this.shippingRelatedData = shippingRelatedData;
            this.allocationProc = allocationProc;
            this.pickProc = pickProc;
            this.shippingProc = shippingProc;
        }

        /// <summary>
        /// 预加载数据
        /// </summary>
        /// <param name="options"></param>
        public void Init(ShippingOrderOptions options = null)
        {
            //订单初始化设置
            if (options == null)
            {
                // With no caller options, one default object with IsNotReloadDetail set is used
                // for all three processors.
                options = InitOptions();
            }

            //配货初始化设置
            ShippingOrderOptions allocationOptions = InitAllocationOptions(options);
            allocationProc.SkipStep = OrderOptionStep.Shipping;
            // Allocation is prepared with its own options object, while pick and shipping below
            // both receive the same options instance.
            allocationProc.Prepare(allocationOptions);

            //拣货初始化设置
            pickProc.SkipStep = OrderOptionStep.Shipping;
            pickProc.SetIsProcessIgnoreStatus(true);
            pickProc.Prepare(options);

            //发货初始化设置
            shippingProc.SkipStep = OrderOptionStep.Shipping;
            shippingProc.SetIsProcessIgnoreStatus(true);
            shippingProc.Prepare(options);
        }

        /// <summary>
        /// 初始化设置
        /// </summary>
        /// <returns></returns>
        private ShippingOrderOptions InitOptions()
        {
            return new ShippingOrderOptions() { IsNotReloadDetail = true };
        }

        /// <summary>
        /// 初始化配货设置
        /// </summary>
        /// <returns></returns>
        private ShippingOrderOptions InitAllocationOptions(ShippingOrderOptions options)
        {
            ShippingOrderAllocationOptions allocationOptions = new ShippingOrderAllocationOptions()
            {
                IsRecordAlreadyAllocateInvs = true,
            };
            allocationOptions.Extend(options);
            return allocationOptions;
        }

        public void Exceute(string orderId)
        {
            shippingRelatedData.Register(orderId);
            List<shipping_order_detail> details = shippingRelatedData.GetDetails();
            // This check must come first: CheckDetailCanShipping reads details[0], which is only
            // safe after an empty list has been rejected.
            this.CheckHasDetails(details, orderId);
            this.CheckDetailCanShipping(details);

            //指定订单明细，指定分配数量
            if (processData != null && processData.Count > 0 )
            {
                allocationProc.SetProcessData(processData);
            }
            else
            {
                Dictionary<decimal, decimal?> data = GetProcessData();
                allocationProc.SetProcessData(data);
            }

            allocationProc.Exceute(orderId);
            // Pick and shipping both use the PickDetails that allocation has just produced, so
            // allocation must run before either of them.
            pickProc.SetProcessData(allocationProc.PickDetails);
            pickProc.Exceute(orderId);
            shippingProc.SetProcessData(allocationProc.PickDetails);
            shippingProc.Exceute(orderId);
        }

        /// <summary>
        /// Kept until it is replaced and not cleared after Exceute, so it also applies to later
        /// orders run on this instance.
        /// </summary>
        public void SetProcessData(List<ShippingPickDetailQueryDTO> Data)
        {
            processData = Data;
        }

        /// <summary>
        /// Also never cleared, so a map set once is reused for every later Exceute that has no
        /// explicit pick-detail list.
        /// </summary>
        public void SetProcessData(Dictionary<decimal, decimal?> Data)
        {
            lineData = Data;
        }

        private Dictionary<decimal, decimal?> GetProcessData()
        {
            if (lineData != null)
            {
                // A caller's map is returned as is, even when it is empty.
                return lineData;
            }
            return shippingRelatedData.GetDetails().Where(w => w.GetOrderAvailableQty() > 0).ToDictionary(k => k.LINE_ID, v => (decimal?)v.GetOrderAvailableQty());
        }

        private void CheckHasDetails(List<shipping_order_detail> details, string orderId)
        {
            if (details.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有可发货订单明细"), C.R("SHIPPING_ORDER_ID"), orderId));
            }
        }

        private void CheckDetailCanShipping(List<shipping_order_detail> details)
        {
            if (!details.Any(n => n.GetOrderAvailableQty() > 0))
            {
                // Only the first detail's SHIPPING_ORDER_ID names the order in the message.
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有可发货数量"), C.R("SHIPPING_ORDER_ID"), details[0].SHIPPING_ORDER_ID));
            }
        }
    }
}
