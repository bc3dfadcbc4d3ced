/*
 * Shared check for upper-bound wave template limits. A subclass supplies the template maximum and
 * a way to total the preview rows, and this class compares the two. IsIn answers whether the rows
 * stay within the maximum, and IsFull whether they go past it. Both treat a maximum of zero or
 * less as no limit.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public abstract class MaxWaveTemplateLimit : IWaveTemplateLimit
    {
        protected abstract string Name { get; }
        protected abstract decimal TemplateValue { get; }

        private wave_template template;

        protected abstract decimal GetMaxValue(List<WavePreViewDTO> waves);

        public MaxWaveTemplateLimit(wave_template template)
        {
            this.template = template;
        }

        protected wave_template Template => template;

        public bool IsValidTemlpateValue
        {
            get
            {
                // Subclasses read a null template field as 0, so an unset field disables the
                // limit.
                return TemplateValue > 0;
            }
        }

        public bool IsIn(List<WavePreViewDTO> waves)
        {
            if (!IsValidTemlpateValue)
            {
                return true;
            }

            var value = GetMaxValue(waves);

            // Only a strictly greater total fails; with a maximum of 10, a total of 10 passes and
            // 11 does not.
            if (value > TemplateValue)
            {
                SaveLog(waves, value);
                return false;
            }

            return true;
        }

        private string msg;

        private void SaveLog(List<WavePreViewDTO> waves, decimal maxValue)
        {
            msg = string.Format(C.R("Processor_WaveTemplateLimit_000007")+":<b style='color:red'>{1}</b>," + C.R("Processor_WaveTemplateLimit_000009") + "{2}", Name, maxValue, string.Join(",", waves.Select(s => s.SHIPPING_ORDER_ID).ToArray()));
        }

        public bool IsFull(List<WavePreViewDTO> waves)
        {
            if (!IsValidTemlpateValue)
            {
                return false;
            }

            var value = GetMaxValue(waves);

            // Uses the same comparison as IsIn with the answer inverted. A disabled limit gives
            // false here but true in IsIn.
            if (value > TemplateValue)
            {
                return true;
            }

            return false;
        }
    }
}
