/*
 * Lower limit on the summed SKU_COUNT of a wave's preview rows, taken from WAVE_MIN_SKUCOUNT; a
 * null or zero minimum leaves the limit off.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MinSkuCountLimit : MinWaveTemplateLimit
    {
        public MinSkuCountLimit(wave_template template) : base(template)
        {
        }

        protected override string Name => C.R("Processor_WaveTemplateLimit_000005");

        protected override decimal TemplateValue => Template.WAVE_MIN_SKUCOUNT ?? 0;

        protected override decimal GetMinValue(List<WavePreViewDTO> waves)
        {
            // Counts are added per row, so a SKU shared by two rows counts twice toward the
            // minimum.
            return waves.Sum(s => s.SKU_COUNT);
        }
    }
}
