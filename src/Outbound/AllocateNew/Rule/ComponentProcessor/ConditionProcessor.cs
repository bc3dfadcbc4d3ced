/*
 * Runs a condition component: loads condition_component by the flow's Id, has the mode factory
 * build a mode for it, and keeps the mode's Decide answer together with its
 * IsCanGoNextIfNoMatchResult flag.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Tools;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public class ConditionProcessor : BaseProcessor
    {
        private IConditionModeFactory modeFactory;
        private CrudRepositoryBase repo;
        public ConditionProcessor(IConditionModeFactory modeFactory, CrudRepositoryBase repo, AllocateInfo allocateInfo, AllocateShareData shareData) : base(allocateInfo, shareData)
        {
            this.repo = repo;
            this.modeFactory = modeFactory;
        }

        public string Result { get; private set; }

        public bool IsCanGoNextIfNoMatchResult { get; private set; }

        public override void Execute()
        {
            var component = repo.GetByID<condition_component>(Flow.Id);
            var mode = this.modeFactory.CreateMode(component);
            this.Result = mode.Decide();
            this.IsCanGoNextIfNoMatchResult = mode.IsCanGoNextIfNoMatchResult;
        }

        /// <summary>
        /// Maps "Y" to "N"; any other Result, including "N" or null, gives null.
        /// </summary>
        internal string GetNextResult()
        {
            return this.Result=="Y"?"N":null;
        }
    }
}
