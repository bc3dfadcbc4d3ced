/*
 * Upper limit on the summed LINE_COUNT of a wave's preview rows, taken from WAVE_MAX_LINECOUNT; a
 * null or zero maximum leaves the limit off.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MaxLineCountLimit : MaxWaveTemplateLimit
    {
        public MaxLineCountLimit(wave_template template) : base(template) { }

        protected override string Name { get { return C.R("Processor_WaveTemplateLimit_000003"); } }
        protected override decimal TemplateValue { get { return Template.WAVE_MAX_LINECOUNT ?? 0; } }
        protected override decimal GetMaxValue(List<WavePreViewDTO> waves)
        {
            // For example, rows with 3 and 4 lines total 7, which fails a maximum of 6.
            return waves.Sum(s => s.LINE_COUNT);
        }
    }
}
