/*
 * Another simulated function result that also accepts a wave id.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate
{
    public interface IWaveAllocateSimulateResult : ISimulateFunctionResult
    {
        void SetWaveId(string waveId);
    }
}
