/*
 * Holds the disassembly stock-up collaborators for a service built on AppServiceBase, and has a
 * guard that rejects an empty work list. None of the three collaborators comes through the
 * constructor. Each is supplied by its own setter, so a caller must call SetStockupDataProvides,
 * SetGenerateShippingPickDetailProcess and SetGenerateStockupConfirmDataProcess before any code
 * reads the fields.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.AllocationOptimize.OutboundOrder.Shipping;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.Grpc.Client;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class DisassemblyAppService : AppServiceBase
    {
        /// <summary>
        /// Null until SetStockupDataProvides is called.
        /// </summary>
        private IDisassemblyStockupDataProvides stockupProvides;

        private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;

        private IShippingAllocateDetailGenerateStockupConfirmProcess generateStockupConfirmProcess;

        /// <summary>
        /// 拣货库存确认的数据处理
        /// </summary>
        /// <param name="generateShippingAllocateDetailProcess"></param>
        public void SetGenerateStockupConfirmDataProcess(IShippingAllocateDetailGenerateStockupConfirmProcess generateShippingAllocateDetailProcess)
        {
            // Stores the argument in generateStockupConfirmProcess even though the parameter
            // carries the pick-detail name; calling the setter again replaces the earlier
            // processor.
            this.generateStockupConfirmProcess = generateShippingAllocateDetailProcess;
        }

        /// <summary>
        /// 生成拣货作业数据的处理
        /// </summary>
        /// <param name="generateShippingAllocateDetailProcess"></param>
        public void SetGenerateShippingPickDetailProcess(IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
        {
            this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;
        }

        /// <summary>
        /// 备货库存数据服务
        /// </summary>
        /// <param name="stockupProvides"></param>
        public void SetStockupDataProvides(IDisassemblyStockupDataProvides stockupProvides)
        {
            this.stockupProvides = stockupProvides;
        }

        /// <summary>
        /// Only forwards the context and both unit-of-work objects to the base, so the setter-held
        /// fields are still null after construction.
        /// </summary>
        public DisassemblyAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 检查有没有待处理数据
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <param name="processDataIds"></param>
        private void CheckHasData(string disassemblyId, System.Collections.IList processDataIds)
        {
            // Only the count is tested, so a null list throws NullReferenceException instead of
            // the business error, and a list with one entry passes even if that entry is null.
            if (processDataIds.Count == 0)
            {
                // The message embeds disassemblyId, for example "D001", so the caller can see
                // which order had nothing to process.
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有需要处理的数据"), C.R("DISASSEMBLY_ID"), disassemblyId));
            }
        }
    }
}
