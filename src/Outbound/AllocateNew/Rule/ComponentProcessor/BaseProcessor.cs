/*
 * Base for flow-node processors. It holds the allocation request, the shared data and the node's
 * flow entry. Subclasses get paired Set/Recover helpers that swap a value into the shared data
 * while remembering the previous one. Values set in Execute are restored in Exit, so the shared
 * data follows the depth-first walk, and Init must run first to supply the flow entry and stock
 * provider.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor {
    public abstract class BaseProcessor : IComponentProcessor {
        private IAllocationInvProvide allocationInvProvide;
        private string orgRotationRuleId;
        protected AllocateShareData ShareData { get; private set; }
        protected AllocateInfo AllocateInfo { get; private set; }
        /// <summary>
        /// Always null; the flow manager chooses the next node, not the processor.
        /// </summary>
        public ComponentRelationDTO Next {
            get { return null; }
        }

        protected ComponentRelationDTO Flow { get; private set; }

        public bool IsComplete { get; set; }

        /// <summary>
        /// One saved slot per shared field. Each Set overwrites its slot, so only the value from
        /// before the latest Set can be restored.
        /// </summary>
        private List<vinventory> orgInvs { get; set; }

        private List<string> orgInvSummaryDimension { get; set; }

        private List<AllocateResultData> orgAllocateResultDatas { get; set; }

        protected BaseProcessor(AllocateInfo allocateInfo, AllocateShareData shareData) {
            this.AllocateInfo = allocateInfo;
            this.ShareData = shareData;
        }

        public void Init(ComponentRelationDTO flow, IAllocationInvProvide allocationInvProvide) {
            this.Flow = flow;
            this.allocationInvProvide = allocationInvProvide;
        }

        /// <summary>
        /// Returns the shared stock whenever a list is set, even an empty one. Otherwise it queries
        /// the provider from Init for the request's owner, lot condition and single SKU.
        /// </summary>
        protected List<vinventory> GetShareInvs() {
            if (ShareData.Invs != null) {
                return ShareData.Invs;
            }
            var invProvide = allocationInvProvide;
            invProvide.Init(AllocateInfo.OwnerId);
            invProvide.SetCondition(AllocateInfo.LotCondition, null);
            return invProvide.GetInvs(new List<string>() { AllocateInfo.SkuId });
        }

        /// <summary>
        /// 设置共享库存
        /// </summary>
        protected void SetShareInvData(List<vinventory> invs) {
            orgInvs = ShareData.Invs;
            ShareData.Invs = invs;
        }

        protected void SetRotationRuleId(string rotationRuleId) {
            orgRotationRuleId = ShareData.RotationRuleId;
            ShareData.RotationRuleId = rotationRuleId;
        }

        protected void SetShareInvSummaryDimension(List<string> invSummaryDimension) {
            orgInvSummaryDimension = ShareData.InvSummaryDimension;
            ShareData.InvSummaryDimension = invSummaryDimension;
        }

        /// <summary>
        /// AllocateResultData does not override Equals, so the Contains check below matches the
        /// same row instances, not equal values.
        /// </summary>
        protected void SetShareAllocateResultDatas(List<AllocateResultData> allocateResultDatas) {
            orgAllocateResultDatas = ShareData.AllocateResultDatas;
            ShareData.AllocateResultDatas = allocateResultDatas;
            // A replayed node republishes its rows; only rows not yet in the results are appended.
            AllocateInfo.ResultDatas.AddRange(allocateResultDatas.Where(n => !AllocateInfo.ResultDatas.Contains(n)).ToList());
        }

        protected void RecoverShareInvData() {
            ShareData.Invs = orgInvs;
        }

        protected void RecoverShareInvSummaryDimension() {
            ShareData.InvSummaryDimension = orgInvSummaryDimension;
        }

        protected void RecoverRotationRuleId() {
            ShareData.RotationRuleId = orgRotationRuleId;
        }

        protected void RecoverShareAllocateResultDatas() {
            ShareData.AllocateResultDatas = orgAllocateResultDatas;
        }

        public abstract void Execute();

        /// <summary>
        /// Marking the node complete lets the next-child search skip it; overrides call this base.
        /// </summary>
        public virtual void Exit() {
            IsComplete = true;
        }
    }
}
