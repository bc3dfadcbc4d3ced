/*
 * Pairs each stored stockup detail with its STOCKUP_QTY so the pairs can be processed. Init must
 * run first, because GetProcessData reads the list that Init stores.
 */
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingStockupProcess
{
    public class DefaultGenerateShippingStockupDetail : IGenerateShippingStockupDetail
    {
        private IList<shipping_stockup_detail> stockups;
        public void Init(IList<shipping_stockup_detail> stockups)
        {
            this.stockups = stockups;
        }

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            // Pairs follow the order of the stored list. A null STOCKUP_QTY makes .Value throw
            // InvalidOperationException, and a null list makes Select throw.
            return this.stockups.Select(n => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(n, n.STOCKUP_QTY.Value)).ToList();
        }
    }
}
