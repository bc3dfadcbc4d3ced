/*
 * Upper limit on how many distinct customers a wave's preview rows span, taken from
 * WAVE_MAX_CUSTOMER_COUNT; a null or zero maximum leaves the limit off.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MaxCustomerCountLimit : MaxWaveTemplateLimit
    {
        public MaxCustomerCountLimit(wave_template template) : base(template) { }

        protected override string Name { get { return C.R("Processor_WaveTemplateLimit_000001"); } }
        protected override decimal TemplateValue { get { return Template.WAVE_MAX_CUSTOMER_COUNT ?? 0; } }
        protected override decimal GetMaxValue(List<WavePreViewDTO> waves)
        {
            // Rows that share a CUSTOMER_ID count once, so an empty list totals 0.
            return waves.Select(s => s.CUSTOMER_ID).Distinct().Count();
        }
    }
}
