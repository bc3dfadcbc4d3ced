/*
 * Wraps a pick-task calculator and keeps, per waiting-list entry, an ordered list of pick task
 * details plus a list of per-piece container arrangements exposed read-only. SplitDetail finds
 * whichever group holds a source detail and inserts the split-off detail directly after it, so
 * pieces cut from one detail stay adjacent. The arrangement list is created in the constructor so
 * callers never see null.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Contract.MutiTenant.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Utility.Core;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public partial class CalculatorPickTaskInfoCalcTaskDecorator : CalculatorPickTaskInfoDecorator
    {
        /// <summary>
        /// Per waiting-list entry, its details in order; SplitDetail searches these lists to place
        /// new split details.
        /// </summary>
        private Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> dic;

        private List<CalculatorTaskGroup.OneContainerArrange> pieceContainerArrangeList;

        /// <summary>
        /// 按件出任务单目标栈板信息
        /// </summary>
        public List<CalculatorTaskGroup.OneContainerArrange> PieceContainerArrangeList
        {
            get { return pieceContainerArrangeList; }
        }

        public CalculatorPickTaskInfoCalcTaskDecorator(IWmsWorkContext unity) : base(unity)
        {
            // Created up front so PieceContainerArrangeList returns an empty list rather than null
            // before anything is added.
            this.pieceContainerArrangeList =
                new List<CalculatorTaskGroup.OneContainerArrange>();
        }

        /// <summary>
        /// 是否分销
        /// </summary>
        protected bool IsDistributionByCustomer => this.Template.DISTRIBUTION_MODE == "20";

        /// <summary>
        /// 将源明细拆分出新明细插入对应对象下的明细组
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="split"></param>
        private void SplitDetail(WavePickTaskInfo detail, WavePickTaskInfo split)
        {
            // The first group whose list contains the detail is chosen, so a detail present in two
            // groups only gets its split inserted in the first.
            var entry = dic.FirstOrDefault(n => n.Value.IndexOf(detail) >= 0);
            var index = entry.Value.IndexOf(detail);
            // Inserting at index + 1 keeps the split right after its source, e.g. [A, B, C] with B
            // split into B' becomes [A, B, B', C].
            entry.Value.Insert(index + 1, split);
        }
    }
}
