using Quantum.Framework;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// Keeps the work context as the container that results are created from.
    /// </summary>
    public class SimulateFunctionResultFactory : ISimulateFunctionResultFactory
    {
        IWmsWorkContext iocCotainer;
        public SimulateFunctionResultFactory(IWmsWorkContext iocCotainer)
        {
            this.iocCotainer = iocCotainer;
        }
    }
}
