/*
 * Generic over TData: GetMaxRate yields an int rate from a data list, alongside a MaxData property
 * and a RemoveMaxData call.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    /// <summary>
    /// 抽检抽样比例生成器
    /// 提取最大值
    /// </summary>
    public interface ISampledMaxRateGenerate<TData>
    {
        TData MaxData { get; }
        int GetMaxRate(List<TData> data);

        void RemoveMaxData();
    }
}
