/*
 * Runs the allocation step of a rule flow. It keeps the shared stock rows with positive available
 * quantity and loads the component settings by the flow id. The stock then passes through the
 * filter, sort and allocation strategies built from those settings. The resulting rows go into the
 * shared data and the request's result list, and the request's remaining quantity is lowered by
 * what was allocated. Rows survive a re-run until the flow manager calls ClearData, and Exit
 * restores the shared lists this node replaced.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.FilterStrategy;
using SCM.WMS7.Service.Inv.SortStrategy;
using SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Filter;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Common;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor {
    public class AllocateProcessor : BaseProcessor, ITemporaryDataProcessor {
        private ISortStrategyFactory sortStrategyFactory;
        private IFilterStrategyFactory filterStrategyFactory;
        private IAllocateStrategyFactory allocateStrategy;
        private CrudRepositoryBase repo;

        /// <summary>
        /// Rows from the last run. Null means the node has not run since creation or since the last
        /// ClearData, and that is what sends Execute down the fresh allocation path.
        /// </summary>
        private List<AllocateResultData> allocateData;

        public bool IsAllocateComplete { get; set; }

        public AllocateProcessor(ISortStrategyFactory sortStrategyFactory, IFilterStrategyFactory filterStrategyFactory,
            IAllocateStrategyFactory allocateStrategy, CrudRepositoryBase repo,
        AllocateInfo allocateInfo, AllocateShareData shareData) : base(allocateInfo, shareData) {
            this.sortStrategyFactory = sortStrategyFactory;
            this.filterStrategyFactory = filterStrategyFactory;
            this.allocateStrategy = allocateStrategy;
            this.repo = repo;
        }

        public override void Execute() {
            // A node run again with its rows kept, or whose allocation already finished,
            // republishes the saved rows (or an empty list) instead of allocating twice. Both Set
            // calls still record the values that Exit will restore.
            if (allocateData != null || IsAllocateComplete) {
                SetShareInvData(ShareData.Invs);
                SetShareAllocateResultDatas(allocateData ?? new List<AllocateResultData>());
                return;
            }
            allocateData = new List<AllocateResultData>();
            // A null shared list becomes an empty one. The check and the strategies below both
            // read this filtered list back from ShareData.
            SetShareInvData(ShareData.Invs == null ? new List<vinventory>() : ShareData.Invs.Where(n => n.AVAILABLE_QTY > 0).ToList());
            if (StringHelper.IsEmpty(ShareData.Invs)) {
                // With no usable stock, the node counts as complete because nothing was allocated,
                // but not as allocation-complete, since no strategy ran.
                CalcProcessorComplete(null, allocateData);
                SetShareAllocateResultDatas(allocateData);
                return;
            }
            var allocateComponent = repo.GetByID<allocate_component>(Flow.Id);
            //创建查询条件策略
            IFilterStrategy filterStrategy = filterStrategyFactory.CreateStrategy(allocateComponent);
            //创建排序策略
            ISortStrategy sortStrategy = sortStrategyFactory.CreateStrategy(allocateComponent);
            
            //创建分摊策略(扩展用库存分摊量)
            IAllocateStrategy allocateStrategy = this.allocateStrategy.CreateStrategy(allocateComponent);
            //过滤库存
            var invs = ShareData.Invs;
            // Filtering narrows the stock first; sorting then decides the order in which
            // allocation consumes it.
            invs = filterStrategy.Filter(invs);
            //排序
            invs = sortStrategy.Sort(invs);
            //分摊库存
            allocateData.AddRange(allocateStrategy.Allocate(invs));
            CalcProcessorComplete(allocateStrategy, allocateData);
            ReduceCanAllocateQty(allocateData);
            SetShareAllocateResultDatas(allocateData);
        }

        private void CalcProcessorComplete(IAllocateStrategy processor, List<AllocateResultData> allocateData) {
            // IsAllocateComplete comes only from the strategy. IsComplete is also true when
            // nothing was allocated, so the next-child search will not revisit a node that found
            // nothing.
            IsAllocateComplete = processor != null && processor.IsComplete;
            IsComplete = IsAllocateComplete || allocateData.Count == 0;
        }


        private void ReduceCanAllocateQty(List<AllocateResultData> allocateData) {
            // Example: CanAllocateQty 10 with rows of 4 and 8 gives -2, which is clamped to 0, so
            // the value never goes negative here.
            AllocateInfo.CanAllocateQty -= allocateData.Sum(x => x.AllocatedQty);
            if (AllocateInfo.CanAllocateQty < 0) {
                AllocateInfo.CanAllocateQty = 0;
            }
        }

        public override void Exit() {
            base.Exit();
            // Puts back the shared stock and result lists held before this node's last Set calls,
            // so parent and sibling nodes see their own data again.
            RecoverShareInvData();
            RecoverShareAllocateResultDatas();
            ShareData.IsAllocateByQty = false;
        }

        public void ClearData() {
            // Called by the flow manager when this node is unwound and will not run again, so the
            // next Execute allocates afresh.
            allocateData = null;
        }
    }
}
