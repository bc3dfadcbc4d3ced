/*
 * Stores the work context handed to the constructor in a protected read-only field for derived
 * types, and declares no other members.
 */
using Panda.Store.Helpers.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Log.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor.Default;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public class PreAllocateProcessorFactory
    {
        /// <summary>
        /// Assigned once in the constructor; being readonly, subclasses can read this context but
        /// cannot replace it.
        /// </summary>
        protected readonly Quantum.Framework.IWmsWorkContext unity;

        public PreAllocateProcessorFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
