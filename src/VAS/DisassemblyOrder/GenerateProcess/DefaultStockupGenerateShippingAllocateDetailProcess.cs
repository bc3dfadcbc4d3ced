/*
 * Turns one stock-up line of a disassembly order into pick rows. Init stores the line, and
 * GetProcessData hands it to StockupProcessor.GeneratePickDetail as a one-item list; that method
 * spreads the line's unpicked quantity over stock at the line's location. Init must be called
 * first, or there is nothing to pick.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.GenerateProcess
{
    public class DefaultStockupGenerateShippingAllocateDetailProcess : IStockupGenerateShippingAllocateDetailProcess
    {
        #region 内部状态
        /// <summary>
        /// 备货单
        /// </summary>
        private production_stockup_detail stockup;

        /// <summary>
        /// 拆卸单备货流程处理器
        /// </summary>
        private StockupProcessor stockupProcessor;
        #endregion

        #region ctor
        public DefaultStockupGenerateShippingAllocateDetailProcess(StockupProcessor stockupProcessor)
        {
            this.stockupProcessor = stockupProcessor;
        }
        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="stockup"></param>
        public void Init(production_stockup_detail stockup)
        {
            this.stockup = stockup;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // If no stock-up line was set (Init was not called or was given null), an empty list
            // is returned and the processor is not called.
            if(stockup == null)
            {
                return new List<ShippingPickDetailQueryDTO>();
            }
            return stockupProcessor.GeneratePickDetail(new List<production_stockup_detail>() { stockup });
        }
    }
}
