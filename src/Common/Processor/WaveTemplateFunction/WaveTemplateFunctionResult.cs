/*
 * Holds the wave preview rows that one wave template function result groups together; instances
 * are told apart by reference.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    /// <summary>
    /// 波次模板方法返回的结果信息
    /// </summary>
    public class WaveTemplateFunctionResult
    {
        /// <summary>
        /// 返回的数据
        /// </summary>
        public List<WavePreViewDTO> Data
        {
            get;

            set;
        }
    }
}
