/*
 * Turns a single stock-up row into shipping pick detail rows. Init stores the row, and
 * GetProcessData wraps it in a one-item list for StockupProcessor.GeneratePickDetail. That method
 * returns only what is still to pick for the row, from stock at the row's location.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.VAS.OrderStockupProcessor;
using System.Collections.Generic;


namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.GenerateProcess
{
    public class DefaultStockupGenerateShippingAllocateDetailProcess : IStockupGenerateShippingAllocateDetailProcess
    {
        private production_stockup_detail stockup;
        private StockupProcessor stockupProcessor;

        public DefaultStockupGenerateShippingAllocateDetailProcess(StockupProcessor stockupProcessor)
        {
            this.stockupProcessor = stockupProcessor;
        }

        public void Init(production_stockup_detail stockup)
        {
            this.stockup = stockup;
        }


        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // If Init was not called or was given null, an empty list is returned and the
            // processor is never called.
            if (stockup == null)
                return new List<ShippingPickDetailQueryDTO>();
            return stockupProcessor.GeneratePickDetail(new List<production_stockup_detail> { stockup});
        }
    }
}
