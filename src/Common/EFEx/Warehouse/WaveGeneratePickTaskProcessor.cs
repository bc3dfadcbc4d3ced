using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess;

namespace SCM.WMS7.Service.Common.EFEx.Warehouse
{
    /// <summary>
    /// Pick-task generator for one wave: the task rule is the one on the wave's template and the
    /// orders are the wave's shipping orders. Everything else is the common generator.
    /// </summary>
    public class WaveGeneratePickTaskProcessor : GeneratePickTaskProcessorBase
    {
        public WaveGeneratePickTaskProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public string WaveId { get; private set; }

        /// <summary>
        /// Reads the wave and its template's GENERATE_TASK_RULE_ID, then initialises the generator
        /// with them and the wave's id.
        /// </summary>
        public void Init(string waveId)
        {
            WaveId = waveId;
            // Saved rows, read through the repository (the wrap's GetByQuery sees only rows queued, not yet saved).
            var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var w = repo.GetByQuery<wave>(x => x.WAVE_ID == waveId).FirstOrDefault();
            if (w == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_ID"), waveId));
            }
            string ruleId = null;
            if (!string.IsNullOrEmpty(w.WAVE_TEMPLATE_ID))
            {
                ruleId = repo.GetByQuery<wave_template>(x => x.WAVE_TEMPLATE_ID == w.WAVE_TEMPLATE_ID)
                    .Select(x => x.GENERATE_TASK_RULE_ID).FirstOrDefault();
            }
            cacheTaskRuleData.Register(ruleId);
            // The task repositories take the wave's own id (WavePickTaskRepositoryBase matches it against SHIPPING_ORDER.WAVE_ID).
            Init(ruleId, new List<string> { waveId });
        }
    }
}
