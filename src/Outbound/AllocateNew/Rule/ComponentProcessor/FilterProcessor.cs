/*
 * Filters and groups the shared stock once, then publishes one group at a time. The first Execute
 * takes the shared stock, stops if it is empty, loads inv_filter_component, filters it through the
 * mode factory's filter and splits the result with the group factory. Later Executes reuse that
 * group and only publish its current GroupInvs, so GoNext followed by Execute moves the flow to
 * the next group. Exit restores the shared stock, and ClearData drops the group so the next
 * Execute rebuilds it from fresh stock.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Tools;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public class FilterProcessor : BaseProcessor, ITemporaryDataProcessor
    {
        private IFilterModeFactory modeFactory;
        private CrudRepositoryBase repo;
        private IInvGroup invGroup;
        private IInvGroupFactory invGroupFactory;
        private bool isLoop;
        public FilterProcessor(IFilterModeFactory modeFactory, CrudRepositoryBase repo, AllocateInfo allocateInfo, AllocateShareData shareData, IInvGroupFactory invGroupFactory) : base(allocateInfo, shareData)
        {
            this.modeFactory = modeFactory;
            this.repo = repo;
            this.invGroupFactory = invGroupFactory;            
        }

        public bool HasNextGroup {

            // False before any group exists, including when Execute returned early on empty stock.
            get { return this.invGroup != null &&  this.invGroup.HasNextGroup; }
        }

        public void GoNext()
        {
            // Needs a group built by Execute first; check HasNextGroup, because invGroup is null
            // until then.
            this.invGroup.NextGroup();
        }

        public override void Execute()
        {
            if (this.invGroup == null)
            {
                var invs = GetShareInvs();

                // Returns without building a group and without publishing anything, so the next
                // Execute tries again from the shared stock.
                if (invs.IsEmpty())
                {
                    return;
                }
                var compontent = repo.GetByID<inv_filter_component>(Flow.Id);
                invs = Filter(compontent, invs);

                this.invGroup = Group(compontent, invs);
            }
            // Runs on every Execute, publishing whichever group GoNext last moved to.
            this.SetShareInvData(this.invGroup.GroupInvs);
        }

        private List<vinventory> Filter(inv_filter_component compontent, List<vinventory> invs)
        {
            var filter = this.modeFactory.CreateMode(compontent);
            return filter.Filter(invs);
        }

        private IInvGroup Group(inv_filter_component compontent, List<vinventory> invs)
        {
            IInvGroup invGroup = this.invGroupFactory.CreateGroup(compontent);            
            invGroup.Group(invs);
            return invGroup;
        }

        public override void Exit()
        {
            // Runs the base exit first, then restores the shared stock that Execute replaced with
            // a group.
            base.Exit();
            //还原被修改的份数池
            this.RecoverShareInvData();
        }

        public void ClearData()
        {
            this.invGroup = null;
        }
    }
}
