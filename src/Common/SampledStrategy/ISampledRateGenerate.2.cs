/*
 * Sampling rate generator with one parameterless call returning an int rate.
 */
namespace SCM.WMS7.Service.Common.SampledStrategy
{
    /// <summary>
    /// 抽检抽样比例生成器
    /// </summary>
    public interface ISampledRateGenerate
    {
        int GetRate();
    }
}
