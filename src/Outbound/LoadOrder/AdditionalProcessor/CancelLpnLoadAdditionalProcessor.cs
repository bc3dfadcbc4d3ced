using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound.LoadOrder.AdditionalProcessor
{
    /// <summary>
    /// 取消Lpn装车处理
    /// </summary>
    public partial class CancelLpnLoadAdditionalProcessor : ICommandProcessor<load_order>
    {
        /// <summary>
        /// 容器
        /// </summary>
        private IWmsWorkContext workContext;

        /// <summary>
        /// Repository used by CancelToNew.
        /// </summary>
        private CrudRepositoryBase repo;

        private CancelLpnLoadPreProcessor preProcessor;

        public CancelLpnLoadAdditionalProcessor(CrudRepositoryBase repo, IWmsWorkContext workContext)
        {
            this.repo = repo;
            this.workContext = workContext;
        }

        /// <summary>
        /// Must be called before Exceute; Exceute dereferences preProcessor without a null check.
        /// </summary>
        public void Init(CancelLpnLoadPreProcessor preProcessor)
        {
            this.preProcessor = preProcessor;
        }

        /// <summary>
        /// Puts the pallet's load lines (and what they loaded) back to New; the steps of that reset are shown nowhere in the
        /// tree.
        /// </summary>
        private void CancelToNew(List<load_order_detail> processData)
        {
            throw new System.NotSupportedException("CancelLpnLoadAdditionalProcessor.CancelToNew is not in this tree.");
        }

        public void Exceute(load_order data)
        {
            // Uses the detail rows found by the pre-processor for this load and LPN.
            var processData = preProcessor.ProcessData;
            CancelToNew(processData);
        }
    }
}
