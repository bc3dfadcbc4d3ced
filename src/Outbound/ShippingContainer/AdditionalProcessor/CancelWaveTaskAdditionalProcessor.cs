/*
 * Cancels wave pick task details using the detail-to-quantity map from a provider that Init
 * stores. Init must be called before Exceute.
 */
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound.ShippingContainer.AdditionalProcessor
{
    /// <summary>
    /// 取消波次拣货任务
    /// </summary>
    public class CancelWaveTaskAdditionalProcessor : ICommandProcessor
    {
        private IWaveTaskProcessDataProvider waveTaskProcessDataProvider;
        private IWavePickTaskService wavePickTaskService;

        public CancelWaveTaskAdditionalProcessor(IWavePickTaskService wavePickTaskService)
        {
            this.wavePickTaskService = wavePickTaskService;
        }

        public void Init(IWaveTaskProcessDataProvider waveTaskProcessDataProvider)
        {
            this.waveTaskProcessDataProvider = waveTaskProcessDataProvider;
        }

        /// <inheritdoc />
        public void Exceute()
        {
            // If Init was never called, or was given null, the command does nothing.
            if (waveTaskProcessDataProvider == null)
            {
                return;
            }
            // Passes the provider's detail-to-quantity map unchanged to the wave pick task
            // service.
            wavePickTaskService.Cancel(waveTaskProcessDataProvider.Data);
        }
    }
}
