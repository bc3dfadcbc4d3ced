/*
 * Init takes a wave template, Execute turns wave preview rows into function results, and
 * GetInvalidDatas takes one result plus invalid preview rows and returns a list of preview rows.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    public interface IWaveTemplateFunction
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(wave_template template);

        List<WaveTemplateFunctionResult> Execute(List<WavePreViewDTO> waves);

        List<WavePreViewDTO> GetInvalidDatas(
            WaveTemplateFunctionResult result, List<WavePreViewDTO> resultInvalidDatas);
    }
}
