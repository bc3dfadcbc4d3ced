/*
 * Lets a simulation component be told which wave id it works on.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate
{
    /// <summary>
    /// 含有波次的单号
    /// </summary>
    public interface IHasWaveId
    {
        void SetWaveId(string waveId);

    }
}
