/*
 * Upper limit on the summed TOTAL_ORDER_QTY of a wave's preview rows, taken from WAVE_MAX_QTY; a
 * null or zero maximum leaves the limit off.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MaxOrderQtyLimit : MaxWaveTemplateLimit
    {
        public MaxOrderQtyLimit(wave_template template) : base(template) { }

        protected override string Name { get { return C.R("Processor_WaveTemplateLimit_000004"); } }
        protected override decimal TemplateValue { get { return Template.WAVE_MAX_QTY ?? 0; } }
        protected override decimal GetMaxValue(List<WavePreViewDTO> waves)
        {
            // For example, quantities of 40 and 70 total 110, which fails a maximum of 100.
            return waves.Sum(s => s.TOTAL_ORDER_QTY);
        }
    }
}
