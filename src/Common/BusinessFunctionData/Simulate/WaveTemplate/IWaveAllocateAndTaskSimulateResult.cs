/*
 * Simulated function result that is also given a wave id, the same way as the wave allocation
 * result.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate
{
    public interface IWaveAllocateAndTaskSimulateResult : ISimulateFunctionResult
    {
        /// <summary>
        /// 设置波次ID
        /// </summary>
        /// <param name="waveId"></param>
        void SetWaveId(string waveId);
    }
}
