/*
 * Runs a pre/post component at most once between ClearData calls. The first Execute sets the flag,
 * loads pre_post_component by the flow's Id and stops if it is a pre-process. Otherwise it builds
 * a mode from the component and calls its Process; later Executes return at once.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public class PrePostProcessor : BaseProcessor, ITemporaryDataProcessor
    {
        private CrudRepositoryBase repo;
        private IPostModeFactory modeFactory;
        bool isExecuted;
        public PrePostProcessor(AllocateInfo allocateInfo, AllocateShareData shareData, CrudRepositoryBase repo, IPostModeFactory modeFactory) : base(allocateInfo, shareData)
        {
            this.repo = repo;
            this.modeFactory = modeFactory;
        }

        public override void Execute()
        {
            if (isExecuted)
            {
                return;
            }
            // The flag is set before the load, so a load or mode that throws still counts as
            // executed until ClearData.
            this.isExecuted = true;
            var component = repo.GetByID<pre_post_component>(Flow.Id);
            if (this.IsPreProcess(component))
            {
                return;
            }

            this.modeFactory.CreateMode(component).Process();
        }

        private bool IsPreProcess(pre_post_component component)
        {
            // Exact string comparison: only "10" counts as pre-process, and any other value,
            // including null, runs the mode.
            return component.PROCESS_TYPE == "10";
        }

        public void ClearData()
        {
            //RESET
            this.isExecuted = false;
        }
    }
}
