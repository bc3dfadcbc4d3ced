using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// The history-filling members ShippingAppService.CancelShippingAsPossible calls on its cancel-shipping
    /// pre-process (an IDataProcessor of shipping histories, which may be unset: the members work on the
    /// request's work context and its shipping order cache, as the cancel-allocate twin of
    /// AllocationAppService does with its own).
    /// </summary>
    public static class CancelShippingPreProcessExtensions
    {
        private static IWmsWorkContext Unity => Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();

        /// <summary>
        /// The shipped histories (SHIPPED_QTY above 0) to cancel, grouped by their order line: those of the order
        /// (the order registered in the request's shipping order cache when none is given) that pass the filter;
        /// with a pick count (not -1), only the histories of the last that many picks shipped.
        /// </summary>
        public static IEnumerable<IGrouping<decimal, shipping_detail_history>> FillHistory(this IDataProcessor<shipping_detail_history> process,
            string shippingOrderId, int pickCount, Func<shipping_detail_history, bool> filter = null)
        {
            var unity = Unity;
            var relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            var orderId = shippingOrderId ?? relatedData.OrderId;
            var histories = unity.Resolve<CrudRepositoryBase>()
                .GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == orderId && n.SHIPPED_QTY > 0)
                .Where(n => filter == null || filter(n)).ToList();
            if (pickCount > 0)
            {
                var pickIds = histories.OrderByDescending(n => n.SHIPPED_DATE).Select(n => n.PICK_ID).Distinct().Take(pickCount).ToList();
                histories = histories.Where(n => pickIds.Contains(n.PICK_ID)).ToList();
            }
            return histories.GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToList();
        }

        /// <summary>
        /// Loads the order lines of the batch into the request's shipping order cache and registers the order, as
        /// the cancel-allocate twin fills its batch, so that the cancel reads the lines it gives shipped quantity
        /// back to.
        /// </summary>
        public static void GenerateData(this IDataProcessor<shipping_detail_history> process, BatchProcess<decimal> lineBatch)
        {
            var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var orderId = relatedData.OrderId;
            var orderLineIds = lineBatch.GetProcessData().Cast<decimal>().ToArray();
            relatedData.Fill(new List<string> { orderId }, null, null, null, new List<shipping_order_detail>(), null, null, null, null, null,
                null, null, n => orderLineIds.Contains(n.LINE_ID));
            relatedData.Register(orderId);
        }
    }
}
