/*
 * Upper limit on the summed SKU_COUNT of a wave's preview rows, taken from WAVE_MAX_SKUCOUNT; a
 * null or zero maximum leaves the limit off.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MaxSkuCountLimit : MaxWaveTemplateLimit
    {
        public MaxSkuCountLimit(wave_template template) : base(template)
        {
        }

        protected override string Name => C.R("Processor_WaveTemplateLimit_000005");

        protected override decimal TemplateValue => Template.WAVE_MAX_SKUCOUNT ?? 0;

        protected override decimal GetMaxValue(List<WavePreViewDTO> waves)
        {
            // Counts are added per row, so a SKU shared by two rows counts twice.
            return waves.Sum(s => s.SKU_COUNT);
        }
    }
}
