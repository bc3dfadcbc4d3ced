using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    /// <summary>
    /// 流向限制标准接口
    /// </summary>
    public interface IWaveTemplateLimit
    {
        /// <summary>
        /// 检查数据是否有效
        /// </summary>
        bool IsIn(List<WavePreViewDTO> waves);
    }
}
