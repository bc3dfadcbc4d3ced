/*
 * Keeps a map from each waiting list to its pick task assignments. SplitDetail places a split-off
 * assignment directly after the one it came from, so the split parts stay next to each other in
 * that list.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    /// <summary>
    /// 按库位计算拣货任务
    /// </summary>
    public class CalculatorPickTaskInfoCalcTaskByLocDecorator : CalculatorPickTaskInfoDecorator
    {
        private Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> dic;

        public CalculatorPickTaskInfoCalcTaskByLocDecorator(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// 拆分明细
        /// </summary>
        /// <param name="detail">待拆分的实体</param>
        /// <param name="split">拆分出来的实体</param>
        private void SplitDetail(WavePickTaskInfo detail, WavePickTaskInfo split)
        {
            // Takes the first map entry, in dictionary order, whose list holds this exact
            // assignment object.
            var detailMap = dic.FirstOrDefault(n => n.Value.IndexOf(detail) >= 0);
            var taskIndex = detailMap.Value.IndexOf(detail);
            detailMap.Value.Insert(taskIndex + 1, split);
        }
    }
}
