/*
 * Runs wave stockup picking inside a retrying transaction manager by wrapping an inner wave pick
 * process. SetData and InitPickInfo forward to the inner process and also keep the wave id and
 * pick parameters. On each retry pass, StockupPick can rebuild the inner process from those saved
 * values. Both setup calls must come before StockupPick, or the rebuild reads unset values.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.Inbound;
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 带重试事务的波次拣货流程
    /// </summary>
    public class RetryWavePickProcess : IWavePickProcess
    {
        IWmsWorkContext _unity;
        RetryTSManager _manager;
        WavePickProcess _currProcess;
        CacheSysSetting _sysSetting;
        string _waveId;
        /// <summary>
        /// This anonymous object is read back through dynamic during the rebuild, so its member
        /// names must match the ones read there.
        /// </summary>
        dynamic _param;
        WavePickOptions _options;
        /// <summary>
        /// The setter also updates the current inner process; a rebuilt process gets the value
        /// copied over separately.
        /// </summary>
        public WavePickOptions Options { get { return _options; } set { _options = value; _currProcess.Options = value; } }
        public RetryWavePickProcess(IWmsWorkContext unity)
        {
            _unity = unity;

            _manager = unity.Resolve<RetryTSManager>();

            _currProcess = unity.Resolve<WavePickProcess>();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="waveId"></param>
        public void SetData(string waveId)
        {
            _currProcess.SetData(waveId);
            _waveId = waveId;
        }
        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickTolpnId"></param>
        /// <param name="inventoryRestrict"></param>
        public void InitPickInfo(string customerId, string shippingContainerId, string pickTolpnId, InventoryRestrictDTO inventoryRestrict)
        {
            _currProcess.InitPickInfo(customerId, shippingContainerId, pickTolpnId, inventoryRestrict);
            _param = new { customerId, shippingContainerId, pickTolpnId, inventoryRestrict };
        }

        /// <summary>
        /// 大库目标出库录入
        /// </summary>
        /// <param name="stockups"></param>
        public void StockupPick(List<ShippingWaveStockupDTO> stockups)
        {
            // The manager is re-initialised on each call, with the operation label taken from a
            // resource key.
            _manager.Init(new RetryTSAttribute { Operate = C.R("Processor_000067") });
            while (!_manager.IsRetryEnd())
            {
                //初始化, 这句必须放在循环的最前
                 _manager.Prepare();

                IWmsWorkContext unity = _manager.Unity;
                // This compares against the constructor's context, not the previous pass's.
                // Whenever the manager hands out a different context, a fresh inner process is
                // resolved and re-initialised on that pass.
                if (unity != _unity)
                {
                    _currProcess = unity.Resolve<WavePickProcess>();
                    _currProcess.Options = Options;
                    _currProcess.SetData(_waveId);
                    _currProcess.InitPickInfo(_param.customerId, _param.shippingContainerId, _param.pickTolpnId, _param.inventoryRestrict);
                }

                try
                {
                    _currProcess.StockupPick(stockups);
                }
                catch (Exception e)
                {
                    // The exception goes to the manager rather than being rethrown here, and
                    // IsRetryEnd then decides whether the loop runs again.
                    _manager.Catch(e);
                }
            }
        }

        /// <summary>
        /// 大库目标出库录入带事务调用，本方法不带事务
        /// </summary>
        /// <param name="stockups"></param>
        public void StockupPickWithoutTransaction(List<ShippingWaveStockupDTO> stockups)
        {
        }
    }
}
