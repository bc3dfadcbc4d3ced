namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    using Quantum.Framework;

    /// <summary>
    /// Holds the work context passed in; it exposes no other members.
    /// </summary>
    public class AssemblyFlowProcessorFactory : IAssemblyFlowProcessorFactory
    {
        private IWmsWorkContext unity;

        public AssemblyFlowProcessorFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The processor of the assembly order step (AssemblyOrderStep); null for a step that has
        /// none.
        /// </summary>
        public IAssemblyFlowProcessor CreateProcess(int step)
        {
            switch (step)
            {
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Stockup:
                    return unity.Resolve<StockupProcessor>();
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Allocated:
                    return unity.Resolve<AllocateProcessor>();
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Picked:
                    return unity.Resolve<PickProcessor>();
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Assemlby:
                    return unity.Resolve<AssemblyProcessor>();
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Closed:
                    return unity.Resolve<CloseProcessor>();
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Canceled:
                    return unity.Resolve<CancelProcessor>();
                default:
                    return null;
            }
        }

        /// <summary>
        /// The processor that takes back the assembly order step; null for a step that has none.
        /// </summary>
        public IAssemblyCancelFlowProcessor CreateCancelProcess(int step)
        {
            switch (step)
            {
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Stockup:
                    return unity.Resolve<CancelStockupProcessor>();
                case SCM.WMS7.DTO.Enum.AssemblyOrderStep.Picked:
                    return unity.Resolve<CancelPickProcessor>();
                default:
                    return null;
            }
        }
    }
}
