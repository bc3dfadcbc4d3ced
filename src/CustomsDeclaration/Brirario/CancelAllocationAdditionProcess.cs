/*
 * Marks a shipping order's UDF as having had its difference submitted and, for an order that has
 * not been picked at all, runs the shared close processor on it. Init registers the order in the
 * cached related data, which Exceute then reads and hands to the close processor, so Init must run
 * first and both objects see the same cached order, detail and UDF rows.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Brirario
{
    /// <summary>
    /// 按RESET单据取消调拨附加处理
    /// </summary>
    public class CancelAllocationAdditionProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        private CacheShippingOrderRelatedData _relatedData;
        private ShippingOrderCloseProcessor _closeProcess;

        /// <summary>
        /// Part of the data-processor contract; nothing in this class reads or writes it.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }
        public CancelAllocationAdditionProcess(CacheShippingOrderRelatedData relatedData, ShippingOrderCloseProcessor closeProcess)
        {
            _relatedData = relatedData;
            _closeProcess = closeProcess;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void Init(string shippingOrderId)
        {
            _relatedData.Register(shippingOrderId);
        }

        /// <summary>
        /// 执行差异提交逻辑
        /// </summary>
        /// <param name="data">差异信息，批量拣货时默认为null</param>
        public void Exceute(List<shipping_pick_detail> data)
        {
            // The flag is set before the status check, so a picked or non-New order is still
            // marked; GenerateShippingPickDetailProcess rejects any order whose SO_UDF10 is
            // already "Y".
            _relatedData.GetUdf().SO_UDF10 = "Y";
            //未拣之前，删除明细更新主单，和关闭订单，两个都没有事务，不可能出现更新不一致的情况
            if (_relatedData.GetOrder().TOTAL_PICKED_QTY > 0 || _relatedData.GetOrder().ORDER_STATUS_SC != OrderStatus.New)
            { return; }
            ///只有未执行过拣货的订单才执行关闭逻辑
            _closeProcess.DisabledAutoCommit();
            // Passing the same cache gives the close processor the order registered in Init,
            // including the UDF flag set above.
            _closeProcess.SetRelatedData(_relatedData);
            _closeProcess.SetOptions(InitOptions());
            _closeProcess.IsUsedNewUpdateOrder = true;
            //当前全部都拨出，只关单不关闭订单
            _closeProcess.SkipStep = OrderOptionStep.Closed;
            _closeProcess.Exceute(_relatedData.OrderId);
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }

        /// <summary>
        /// Detail lines are not reloaded and order status is not rechecked, since Exceute has
        /// already required status New with no picked quantity.
        /// </summary>
        protected ShippingOrderOptions InitOptions()
        {
            return new ShippingOrderOptions
            {
                IsNotReloadDetail = true,
                IsAutoCalcHasStockup = true,
                IsNoUsingSqlUpdatePick = true,
                IsExecuteDetailTimestamp = false,
                ProhibitUpdateOrder = false,
                IsCheckOrderStatus = false
            };
        }
    }
}
