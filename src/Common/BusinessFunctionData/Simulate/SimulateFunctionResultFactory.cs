/*
 * Maps a function name to the simulation result object that the container resolves for it. Each of
 * the three wave functions (create, allocate, and allocate with task) gets its own wave template
 * type, and any other name yields null.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public class SimulateFunctionResultFactory : ISimulateFunctionResultFactory
    {
        IWmsWorkContext iocCotainer;
        public SimulateFunctionResultFactory(IWmsWorkContext iocCotainer)
        {
            this.iocCotainer = iocCotainer;
        }

        public ISimulateFunctionResult Create(SCM.WMS7.DTO.Enum.FunctionName functionName, string subDomain)
        {
            switch (functionName)
            {
                case SCM.WMS7.DTO.Enum.FunctionName.CreateWave:
                    return iocCotainer.Resolve<WaveTemplate.CreateWaveSimulateResult>();
                case SCM.WMS7.DTO.Enum.FunctionName.WaveAllocate:
                    return iocCotainer.Resolve<WaveTemplate.WaveAllocateSimulateResult>();
                case SCM.WMS7.DTO.Enum.FunctionName.WaveAllocateAndTask:
                    return iocCotainer.Resolve<WaveTemplate.WaveAllocateAndTaskSimulateResult>();
                // Unmapped names return null instead of throwing, so callers must check the
                // result.
                default:
                    return null;
            }
        }
    }
}
