using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// The history-filling members ShippingAppService.CancelShippingAsPossible calls on its cancel-shipping
    /// pre-process (an IDataProcessor of shipping histories).
    /// </summary>
    public static class CancelShippingPreProcessExtensions
    {
        /// <summary>
        /// Refused: which shipping histories a cancel-shipping pre-process fills for an order (and what the
        /// pick count limits) is not shown in this tree; no pre-process declares a data source.
        /// </summary>
        public static IEnumerable<IGrouping<decimal, shipping_detail_history>> FillHistory(this IDataProcessor<shipping_detail_history> process,
            string shippingOrderId, int pickCount, Func<shipping_detail_history, bool> filter = null)
        {
            throw new NotSupportedException("IDataProcessor<shipping_detail_history>.FillHistory is not in this tree.");
        }

        /// <summary>
        /// Refused: how a cancel-shipping pre-process builds the data of a batch of order lines is not shown
        /// in this tree.
        /// </summary>
        public static void GenerateData(this IDataProcessor<shipping_detail_history> process, BatchProcess<decimal> lineBatch)
        {
            throw new NotSupportedException("IDataProcessor<shipping_detail_history>.GenerateData is not in this tree.");
        }
    }
}
