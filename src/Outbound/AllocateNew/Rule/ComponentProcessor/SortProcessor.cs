/*
 * Sorts the shared stock once and keeps the result until ClearData. Each Execute publishes the
 * cached list again and sets the shared rotation rule id and summary dimensions from the
 * component. Exit restores all three shared values.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public class SortProcessor : BaseProcessor,ITemporaryDataProcessor
    {
        private ISortModeFactory sortModeFactory;
        private CrudRepositoryBase repo;
        private List<vinventory> temporaryInvs;
        public SortProcessor(ISortModeFactory sortModeFactory, CrudRepositoryBase repo, AllocateInfo allocateInfo, AllocateShareData shareData) : base(allocateInfo, shareData)
        {
            this.sortModeFactory = sortModeFactory;
            this.repo = repo;
        }

        public override void Execute()
        {
            // Loaded on every Execute, even when the sort is cached, because the rule id and
            // dimensions are set again each time.
            var component = repo.GetByID<inv_sort_component>(Flow.Id);
            // Only the first Execute after construction or ClearData sorts; later ones reuse the
            // list, even if the shared stock has changed.
            if (this.temporaryInvs == null)
            {
                this.temporaryInvs = this.Sort(component);
            }

            this.SetShareInvData(this.temporaryInvs);
            this.SetRotationRuleId(component.ROTATION_RULE_ID);
            // Null or empty gives an empty array; "A,B" gives "A" and "B", without trimming.
            string[] invSummaryDimension = string.IsNullOrEmpty(component.INV_SUMMARY_DIMENSION) ? new string[0] { } : component.INV_SUMMARY_DIMENSION.Split(",");
            this.SetShareInvSummaryDimension(invSummaryDimension.ToList());
        }

        private List<vinventory> Sort(inv_sort_component component)
        {
            List<vinventory> invs = this.GetShareInvs();
            var sortMode = this.sortModeFactory.CreateSortMode(component);
            return sortMode.Sort(invs);
        }

        public override void Exit()
        {
            base.Exit();
            //还原被修改的份数池
            RecoverShareInvData();
            // Restores the rule id and dimensions as well as the stock, matching the three values
            // that Execute set.
            RecoverRotationRuleId();
            RecoverShareInvSummaryDimension();
        }
        public void ClearData()
        {
            this.temporaryInvs = null;
        }
    }
}
