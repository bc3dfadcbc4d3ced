/*
 * Lower limit on how many preview rows a wave holds, taken from WAVE_MIN_ORDERCOUNT; a null or
 * zero minimum leaves the limit off.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MinOrderCountLimit : MinWaveTemplateLimit
    {
        public MinOrderCountLimit(wave_template template) : base(template) { }

        protected override string Name { get { return C.R("Processor_WaveTemplateLimit_000008"); } }
        protected override decimal TemplateValue { get { return Template.WAVE_MIN_ORDERCOUNT ?? 0; } }
        protected override decimal GetMinValue(List<WavePreViewDTO> waves)
        {
            // Rows are counted as they are, so an empty list gives 0 and fails any enabled
            // minimum.
            return waves.Count;
        }
    }
}
