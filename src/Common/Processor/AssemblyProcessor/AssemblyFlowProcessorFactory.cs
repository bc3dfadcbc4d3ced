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
    }
}
