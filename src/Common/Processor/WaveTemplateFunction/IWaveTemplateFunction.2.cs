/*
 * Applies a wave template function. Set up with a wave_template, it runs over wave previews to
 * produce results, and it extracts the invalid previews for a given result.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    /// <summary>
    /// 波次模板函数接口
    /// </summary>
    public interface IWaveTemplateFunction
    {
        void Init(wave_template template);

        List<WaveTemplateFunctionResult> Execute(List<WavePreViewDTO> waves);

        List<WavePreViewDTO> GetInvalidDatas(WaveTemplateFunctionResult result, List<WavePreViewDTO> resultInvalidDatas);
    }
}
