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
        /// The processor of the assembly order step (AssemblyOrderStep), registered by name, the step's code (ServiceRegister),
        /// as the disassembly and VAS factories resolve theirs: the same scoped instance the step's data provide
        /// (IAssemblyStockupDataProvide, IAssemblyAllocateDataProvide, ...) is given its data on.
        /// </summary>
        public IAssemblyFlowProcessor CreateProcess(int step)
        {
            return unity.Resolve<IAssemblyFlowProcessor>(step.ToString());
        }

        /// <summary>
        /// The processor that takes back the assembly order step, registered by the step's code.
        /// </summary>
        public IAssemblyCancelFlowProcessor CreateCancelProcess(int step)
        {
            return unity.Resolve<IAssemblyCancelFlowProcessor>(step.ToString());
        }
    }
}
