/*
 * Wave template form of the stored simulation result. It tags the factory request with the
 * WaveTemplate subdomain, forwards a wave id to function results that accept one, and reads the
 * statistical summary for the bound run.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public class WaveTemplateSimulateResult : DefaultSimulateResult, IWaveTemplateSimulateResult
    {
        public WaveTemplateSimulateResult(ISimulateFunctionResultFactory functionResultFactory) : base(functionResultFactory)
        {

        }
        protected override string SubDomain => "WaveTemplate";
        public void SetWaveId(string waveId)
        {
            // Function results without IHasWaveId ignore the wave id.
            if (functionResult is IHasWaveId hasWaveId)
            {
                hasWaveId.SetWaveId(waveId);
            }
        }

        public object GetStatistical()
        {
            return Respository.GetStatisticalResult(id);
        }
    }
}
