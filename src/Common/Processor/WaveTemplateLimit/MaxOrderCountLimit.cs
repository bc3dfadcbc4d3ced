/*
 * Upper limit on how many preview rows a wave holds, taken from WAVE_MAX_ORDERCOUNT; a null or
 * zero maximum leaves the limit off.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public class MaxOrderCountLimit : MaxWaveTemplateLimit
    {
        public MaxOrderCountLimit(wave_template template) : base(template) { }

        protected override string Name { get { return "订单个数"; } }
        protected override decimal TemplateValue { get { return Template.WAVE_MAX_ORDERCOUNT ?? 0; } }
        protected override decimal GetMaxValue(List<WavePreViewDTO> waves)
        {
            // Rows are counted as they are, with no merging by SHIPPING_ORDER_ID.
            return waves.Count;
        }
    }
}
