/*
 * Lower limit on the summed LINE_COUNT of a wave's preview rows, taken from WAVE_MIN_LINECOUNT; a
 * null or zero minimum leaves the limit off.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MinLineCountLimit : MinWaveTemplateLimit
    {
        public MinLineCountLimit(wave_template template) : base(template) { }

        protected override string Name { get { return C.R("Processor_WaveTemplateLimit_000003"); } }
        protected override decimal TemplateValue { get { return Template.WAVE_MIN_LINECOUNT ?? 0; } }
        protected override decimal GetMinValue(List<WavePreViewDTO> waves)
        {
            // For example, rows with 2 and 3 lines total 5, which fails a minimum of 6.
            return waves.Sum(s => s.LINE_COUNT);
        }
    }
}
