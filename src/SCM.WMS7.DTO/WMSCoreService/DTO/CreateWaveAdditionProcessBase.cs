using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;

namespace SCM.WMS7.DTO.WMSCoreService.DTO
{
    /// <summary>
    /// Base of the extra steps run when a wave is created (WaveTemplateAppService.SetAdditionalProcess):
    /// keeps the template and the wave's orders; Cancel(waveId) does the step, and removes from
    /// ProcessOrderIds the orders it took out, so GetProcessOrderIds returns the orders that go on.
    /// </summary>
    public abstract class CreateWaveAdditionProcessBase : ICreateWaveAdditionProcess
    {
        /// <summary>生产订单模板</summary>
        public wave_template Template { get; set; }

        /// <summary>The orders of the wave still processed.</summary>
        protected List<string> ProcessOrderIds { get; set; } = new List<string>();

        public virtual void SetOrderIds(List<string> orderIds)
        {
            ProcessOrderIds = orderIds == null ? new List<string>() : new List<string>(orderIds);
        }

        public virtual List<string> GetProcessOrderIds()
        {
            return ProcessOrderIds ?? new List<string>();
        }

        public abstract void Cancel(string id);
    }
}
