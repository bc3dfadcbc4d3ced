/*
 * Wave pick process with settable options: SetData takes a wave id, InitPickInfo takes customer,
 * shipping container, target LPN and inventory restrictions, and two stockup pick methods take a
 * list of stockup DTOs.
 */
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IWavePickProcess
    {
        WavePickOptions Options { get; set; }

        void SetData(string waveId);

        /// <summary>
        /// All three ids are plain strings in the same parameter list, so passing them out of order
        /// still compiles.
        /// </summary>
        void InitPickInfo(string customerId, string shippingContainerId, string pickTolpnId,
            InventoryRestrictDTO inventoryRestrict);

        /// <summary>
        /// 备货拣货流程，
        /// </summary>
        /// <param name="stockups"></param>
        void StockupPick(List<ShippingWaveStockupDTO> stockups);

        /// <summary>
        /// 备货拣货无事务流程，由上层手动启动更改
        /// </summary>
        /// <param name="stockups"></param>
        void StockupPickWithoutTransaction(List<ShippingWaveStockupDTO> stockups);
    }
}
