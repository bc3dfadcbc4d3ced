/*
 * Sets a shipping order's detail, stockup and pick lines to Closed as the Closed step of the
 * outbound flow. A caller can hand in the exact lines through the three Set methods before the
 * step runs. Each Process property uses the supplied list unless StringHelper.IsEmpty reports it
 * empty, and otherwise falls back to the order's own data. Processor then writes
 * OrderStatus.Closed into each item's status property by reflection and fills its model data.
 */
using System.Reflection;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 销售出库单关闭操作
    /// </summary>
    public class ShippingOrderCloseProcessor : OutboundFlowAbstratorProcessor
    {
        private List<shipping_order_detail> _orderDetails;
        private List<shipping_stockup_detail> _orderStockDetails;
        private List<shipping_pick_detail> _orderPickDetails;

        public ShippingOrderCloseProcessor(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override int Step => OrderOptionStep.Closed;

        /// <summary>
        /// 设置流程相关联订单明细
        /// </summary>
        public void SetProcessDetails(List<shipping_order_detail> orderDetails)
        {
            _orderDetails = orderDetails;
        }

        /// <summary>
        /// 设置流程相关库存进度明细
        /// </summary>
        public void SetProcessStockDetails(List<shipping_stockup_detail> orderStockDetails)
        {
            _orderStockDetails = orderStockDetails;
        }

        /// <summary>
        /// 设置流程相关拣货明细
        /// </summary>
        public void SetProcessPickDetails(List<shipping_pick_detail> orderPickDetails)
        {
            _orderPickDetails = orderPickDetails;
        }

        protected override List<shipping_order_detail> ProcessDetails
        {
            get
            {
                // A null or empty supplied list falls back to the base lines, so passing an empty
                // list cannot narrow the close down to no lines.
                if (!StringHelper.IsEmpty(_orderDetails))
                {
                    return _orderDetails;
                }
                return base.ProcessDetails;
            }
        }

        protected List<shipping_stockup_detail> ProcessStockDetails
        {
            get
            {
                if (!StringHelper.IsEmpty(_orderStockDetails))
                {
                    return _orderStockDetails;
                }
                return this.StockupDetails;
            }
        }

        protected List<shipping_pick_detail> ProcessPickDetails
        {
            get
            {
                if (!StringHelper.IsEmpty(_orderPickDetails))
                {
                    return _orderPickDetails;
                }
                // Without supplied picks, the order's picks come from relatedData.
                return relatedData.GetPicks();
            }
        }

        protected override void Processor()
        {
            CloseDetail(ProcessDetails, "ORDER_STATUS_SC");
            CloseDetail(ProcessStockDetails, "STOCKUP_STATUS_SC");
            // Pick lines use the same ORDER_STATUS_SC property name as order lines, while stockups
            // use STOCKUP_STATUS_SC.
            CloseDetail(ProcessPickDetails, "ORDER_STATUS_SC");
        }

        /// <summary>
        /// 变更状态
        /// </summary>
        private void CloseDetail<TD>(List<TD> details, string statusField)
        {
            if (StringHelper.IsEmpty(details))
            {
                return;
            }
            // The property is looked up once per call by name; a name TD lacks gives null, making
            // SetValue throw, and the property must accept the OrderStatus.Closed value.
            PropertyInfo propery = typeof(TD).GetProperty(statusField);
            details.ForEach(d =>
            {
                propery.SetValue(d, OrderStatus.Closed);
                CommonMethod.AutoFillModelData(d, unity);
            });
        }

        protected override void UpdateOrderInfo()
        {

        }
    }

}
