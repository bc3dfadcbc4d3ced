/*
 * Wave picking. Options and SetData choose the wave, and InitPickInfo supplies the customer,
 * container, target LPN and inventory restriction. Stockup picks can run with or without a
 * transaction.
 */
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IWavePickProcess
    {
        WavePickOptions Options { get; set; }

        /// <summary>
        /// 设置相应的波次订单
        /// </summary>
        void SetData(string waveId);
        void InitPickInfo(string customerId, string shippingContainerId, string pickTolpnId, InventoryRestrictDTO inventoryRestrict);

        void StockupPick(List<ShippingWaveStockupDTO> stockups);

        void StockupPickWithoutTransaction(List<ShippingWaveStockupDTO> stockups);
    }
}
