/*
 * Shared check for lower-bound wave template limits. A subclass supplies the template minimum and
 * a way to total the preview rows, and IsIn reports whether that total reaches the minimum. A
 * minimum of zero or less, including an unset field that subclasses read as 0, turns the check
 * off, and IsIn then returns true.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public abstract class MinWaveTemplateLimit : IWaveTemplateLimit
    {
        private wave_template template;

        protected abstract string Name { get; }
        protected abstract decimal TemplateValue { get; }
        protected abstract decimal GetMinValue(List<WavePreViewDTO> waves);

        public MinWaveTemplateLimit(wave_template template)
        {
            this.template = template;
        }

        protected wave_template Template => template;

        public bool IsValidTemlpateValue
        {
            get
            {
                return TemplateValue > 0;
            }
        }

        public bool IsIn(List<WavePreViewDTO> waves)
        {
            if (!IsValidTemlpateValue)
            {
                return true;
            }

            var value = GetMinValue(waves);

            // Only a total strictly below the minimum fails; with a minimum of 5, a total of 5
            // passes and 4 does not.
            if (value < TemplateValue)
            {
                SaveLog(waves, value);
                return false;
            }

            return true;
        }

        string msg;

        private void SaveLog(List<WavePreViewDTO> waves, decimal minValue)
        {
            msg = string.Format(    C.R("Processor_WaveTemplateLimit_000010")+":<b style='color:red'>{1}</b>," + C.R("Processor_WaveTemplateLimit_000009") + "{2}", Name, minValue, string.Join(",", waves.Select(s => s.SHIPPING_ORDER_ID).ToArray()));
        }
    }
}
