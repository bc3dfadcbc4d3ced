namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate
{
    /// <summary>
    /// 波次模拟分配结果
    /// </summary>
    public interface IWaveAllocateSimulateResult : ISimulateFunctionResult
    {
        /// <summary>
        /// 设置波次ID
        /// </summary>
        /// <param name="waveId"></param>
        void SetWaveId(string waveId);
    }
}
