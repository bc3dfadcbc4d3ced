/*
 * Wraps a WavePickProcess for a retried wave pick. Each setup call is forwarded to the wrapped
 * process, while this class keeps the wave id and the pick inputs for itself.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.ORM;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.Inbound;
using System.Collections.Generic;


namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 拣货指令：重启任务处理
    /// </summary>
    public class RetryWavePickProcess : IWavePickProcess
    {
        private IWmsWorkContext _unity;
        private RetryTSManager _manager;
        private WavePickProcess _currProcess;
        private CacheSysSetting _sysSetting;

        private string _waveId;

        private object _param;

        public WavePickOptions Options { get; set; }

        public void SetData(string waveId)
        {
            // Forwards the wave id first, then keeps a copy locally.
            _currProcess.SetData(waveId);

            _waveId = waveId;
        }

        public void InitPickInfo(string customerId, string shippingContainerId, string pickTolpnId, InventoryRestrictDTO inventoryRestrict)
        {
            _currProcess.InitPickInfo(customerId, shippingContainerId, pickTolpnId, inventoryRestrict);

            // Bundles the four pick inputs, exactly as passed, into an anonymous object stored in
            // _param.
            _param = new
            {
                customerId = customerId,
                shippingContainerId = shippingContainerId,
                pickTolpnId = pickTolpnId,
                inventoryRestrict = inventoryRestrict
            };
        }

        public void StockupPickWithoutTransaction(List<ShippingWaveStockupDTO> stockups)
        {
        }
    }
}
