/*
 * Runs the checks that must pass before a wave stock-up, delegating the order and wave lookups to
 * a WaitAllocateWaveProcessor. Init passes the request to that processor, then Exceute validates
 * the strategy and the order set, and WaitAllocateWaveId exposes the single wave once validation
 * has passed.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class WaveStockupPreProcessor : IRequestProcessor<IWaveStockupProcessor>
    {
        #region 字段
        WaitAllocateWaveProcessor waitAllocateWaveProcessor;
        #endregion

        #region 属性
        public string WaitAllocateWaveId
        {
            get
            {
                return waitAllocateWaveProcessor.WaitAllocateWaveId;
            }
        }
        #endregion

        public WaveStockupPreProcessor(WaitAllocateWaveProcessor waitAllocateWaveProcessor)
        {
            this.waitAllocateWaveProcessor = waitAllocateWaveProcessor;
        }

        public void Init(WaveStockupDTO waveStockupDTO)
        {
            waitAllocateWaveProcessor.Init(waveStockupDTO);
        }

        public void Exceute(IWaveStockupProcessor service)
        {
            Validation(service);
            SetWaitAllocateWaveProcessor(service);
        }

        void Validation(IWaveStockupProcessor service)
        {
            // Order matters: the strategy check runs before any query, and CheckHasOrders must
            // come before CheckWaveUnique, whose message lists the orders it found.
            CheckServiceStrategy(service);
            waitAllocateWaveProcessor.CheckHasOrders();
            waitAllocateWaveProcessor.CheckWaveUnique();
            waitAllocateWaveProcessor.CheckOrderWaybillNoIncludeWholeCustomer();
        }

        void CheckServiceStrategy(IWaveStockupProcessor service)
        {
            // Only the WaveStockupProcessor strategy is accepted; any other implementation, and a
            // null service, is rejected.
            if (!(service is WaveStockupProcessor))
            {
                throw new BusinessException("C[分配规则策略有误]".R());
            }
        }

        void SetWaitAllocateWaveProcessor(IWaveStockupProcessor service)
        {
          
        }
    }
}
