using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.Filter
{
    /// <summary>
    /// 流向匹配处理方法
    /// </summary>
    public interface IWaveFilterProcess
    {
        /// <summary>
        /// 过滤数据
        /// </summary>
        void Filter(Dictionary<string, List<WavePreViewDTO>> waveGrps);
    }
}
