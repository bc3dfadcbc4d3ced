/*
 * Lets StockupProcessor generate pick details for a single production stockup detail. The
 * constructor takes the processor, Init stores the detail, and GetProcessData passes that detail
 * as a one-item list to GeneratePickDetail. Init must run before GetProcessData: without it, or
 * after Init(null), GetProcessData returns an empty list and never calls the processor.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Servic.VAS.VasOrder.GenerateProcess
{
    public class DefaultStockupGenerateShippingAllocateDetailProcess : IStockupGenerateShippingAllocateDetailProcess
    {
        private SCM.WMS7.Model.Models.production_stockup_detail stockup;
        private StockupProcessor stockupProcessor;

        public DefaultStockupGenerateShippingAllocateDetailProcess(StockupProcessor stockupProcessor)
        {
            this.stockupProcessor = stockupProcessor;
        }

        public void Init(SCM.WMS7.Model.Models.production_stockup_detail stockup)
        {
            this.stockup = stockup;
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            if (this.stockup == null)
            {
                return new List<ShippingPickDetailQueryDTO> { };
            }

            return this.stockupProcessor.GeneratePickDetail(new List<SCM.WMS7.Model.Models.production_stockup_detail> { this.stockup });
        }
    }
}
