/*
 * Runs the confirmation steps of a distribution process inside a retry loop. The wrapped
 * DistributeProcess is resolved once from the work context. Confirm and ConfirmDirectOnly go
 * through Retry, which drives a RetryTSManager. Properties, receiving-info setup and system
 * settings pass straight to the same wrapped instance, so state set through them is what the
 * retried confirmations see.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Rules;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
    public class RetryDistributeProcess : IDistributeProcess, IHasSysSetting
    {
        private IWmsWorkContext _unity;
        private RetryTSManager _manager;

        private DistributeProcess _currProcess;
        
        private LotAttributeInfo _lotInfo;
        private CacheSysSetting _sysSetting;
        private NextNumGenProvide _nextNumGenProvide;

        public RetryDistributeProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _manager = new RetryTSManager();
            // Resolved once here, so every call on this wrapper, retried or not, reaches the same
            // DistributeProcess instance and its state.
            _currProcess = unity.Resolve<DistributeProcess>();
        }

        /// <summary>Runs the step on the distribution within a retry round of the manager (RetryTSManager decides what is retried or reported).</summary>
        private T Retry<T>(string operate, System.Func<T> step)
        {
            var result = default(T);
            // The one manager instance is reinitialized with the operation name on each call, so
            // each Confirm or ConfirmDirectOnly starts a fresh retry round.
            _manager.Init(new RetryTSAttribute { Operate = operate });
            // The loop has no break, so whether a successful step ends it is decided only by the
            // manager's state.
            while (!_manager.IsRetryEnd())
            {
                _manager.Prepare();
                try
                {
                    result = step();
                }
                catch (System.Exception ex)
                {
                    // Exceptions go to the manager instead of propagating, so rethrowing or giving
                    // up is up to the manager.
                    _manager.Catch(ex);
                }
            }
            // If no attempt completes, this is default(T), for example false for
            // ConfirmDirectOnly.
            return result;
        }

        public void Confirm(List<SCM.WMS7.DTO.Query.DistributeDetailQueryDTO> details)
        {
            Retry(nameof(Confirm), () =>
            {
                _currProcess.Confirm(details);
                // The constant true only fits the void call to Func<T>; Confirm discards it.
                return true;
            });
        }

        public bool ConfirmDirectOnly(List<SCM.WMS7.DTO.Api.DistributeOnlyDetailDTO> receiveds, bool partReceived, SCM.WMS7.DTO.Api.DistributeReceivingOptions options, bool isAutoDistributeConfig, List<receipt_detail> details)
        {
            return Retry(nameof(ConfirmDirectOnly), () => _currProcess.ConfirmDirectOnly(receiveds, partReceived, options, isAutoDistributeConfig, details));
        }

        public string ShippingContainerId { get => _currProcess.ShippingContainerId; set => _currProcess.ShippingContainerId = value; }

        public bool IsDistributeComplete => _currProcess.IsDistributeComplete;

        public List<shipping_pick_detail> PickDetails => _currProcess.PickDetails;

        public void InitReceivingInfo(string receiptId, decimal lineId, LotAttributeInfo lotInfo)
        {
            // Forwarded first, so the wrapped process holds the receipt context before any retried
            // confirmation runs.
            _currProcess.InitReceivingInfo(receiptId,lineId,lotInfo);
            this._lotInfo = lotInfo;
        }

        public void InitReceivingInfo(receipt_detail detail, LotAttributeInfo lotInfo)
        {
            _currProcess.InitReceivingInfo(detail,lotInfo);
            this._lotInfo = lotInfo;
        }

        public void SetSysSetting(CacheSysSetting sysSetting)
        {
            _currProcess.SetSysSetting(sysSetting);
            this._sysSetting = sysSetting;
        }
    }
}
