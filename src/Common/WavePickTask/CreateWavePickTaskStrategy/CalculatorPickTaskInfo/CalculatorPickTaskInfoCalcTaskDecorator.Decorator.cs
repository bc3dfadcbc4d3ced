/*
 * Turns a wave's assigned pick details into pick tasks. Whole-case and new-SKU passes run over
 * every detail; then, unless distribution is by piece case, a piece pass runs once per serial-flag
 * group of SKUs. That piece pass takes a whole group in one call under customer distribution, and
 * otherwise makes one call per shipping order. Its container arrangements are kept in
 * PieceContainerArrangeList. Every calculator reports splits through SplitDetail, which needs dic
 * to be filled first.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.Framework.Infrastructure.Pagination;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public class CalculatorPickTaskInfoCalcTaskDecorator : CalculatorPickTaskInfoDecorator
    {
        Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> dic;
        /// <summary>
        /// This is filled only at the end of Decorator and never cleared, so repeated runs append
        /// to it, and a run that returns early adds nothing.
        /// </summary>
        private List<CalculatorTaskGroup.OneContainerArrange> pieceContainerArrangeList;
        public CalculatorPickTaskInfoCalcTaskDecorator(IWmsWorkContext unity) : base(unity)
        {
            pieceContainerArrangeList = new List<CalculatorTaskGroup.OneContainerArrange>();
        }


        public List<CalculatorTaskGroup.OneContainerArrange> PieceContainerArrangeList => pieceContainerArrangeList;

        protected override void Decorator()
        {
            // 将数据 转换为 1行 1单行
            dic = skuOrderDetails.SelectMany(n => n.Value).ToDictionary(n => n, n => n.ASSIGN_INFO_LIST);
            // 将所有明细一次拿出来
            var templist = dic.SelectMany(n => n.Value).ToList();

            List<CalculatorTaskGroupByDataGroupAbstrator> dataGroupAbstrators = new List<CalculatorTaskGroupByDataGroupAbstrator>()
                {
                     unity.Resolve<CalculatorTaskWholeCaseGroup>(),
                     unity.Resolve<CalculatorTaskNewSkuGroup>(),
                };
            foreach (var item in dataGroupAbstrators)
            {
                item.NotifySplitDetails = SplitDetail;
                // templist is a separate copy, so details that the whole-case pass splits in are
                // not in it when the new-SKU pass runs.
                item.AllowCapacityZero().CalculatorOnePickTask(templist);
            }

            // 分货方式为按单笔订单分拣时，不用执行按sku规划容器
            if (IsDistributionByPieceCase)
            {
                return;
            }
            // 按单笔订单分货时，相同件数SKU如何投放容器
            var skuids = skuOrderDetails.Keys.ToArray();
            // Serial SKUs (IS_SERIAL neither empty nor "N") sort first, and each group gets its
            // own pass.
            var skuRuleList = ownerData.GetSkuRules(Orders.First().OWNER_ID, skuids)
                .GroupBy(n => string.IsNullOrEmpty(n.IS_SERIAL) || n.IS_SERIAL == "N")
                .OrderBy(n => n.Key == true ? 1 : 0);

            var operstrator = unity.Resolve<CalculatorLpnPieceGroup>();
            operstrator.NotifySplitDetails = SplitDetail;
            operstrator.AllowCapacityZero();
            // 客户维度，因为SKUid是客户独有的，因此可以从里边直接判断是否同一个客户，直接按 SKU id 来即可
            Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> listAfterGroup = new Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>>();
            foreach (var skus in skuRuleList)
            {
                listAfterGroup.Clear();
                foreach (var item in skus)
                {
                    foreach (var wait in skuOrderDetails[item.SKU_ID])
                    {
                        wait.ASSIGN_INFO_LIST.ForEach(n => n.IsEA = wait.IsEA);
                        // Add throws if the same waiting-list line comes under two SKUs in one
                        // group.
                        listAfterGroup.Add(wait, wait.ASSIGN_INFO_LIST);
                    }
                }
                if (this.IsDistributionByCustomer)
                {
                    operstrator.CalculatorOnePickTask(listAfterGroup.SelectMany(n => n.Value).ToList());
                }
                else
                {
                    // Lines are grouped by SHIPPING_ORDER_ID, so each call sees only one shipping
                    // order's details.
                    var waitCols = listAfterGroup.GroupBy(n => n.Key.SHIPPING_ORDER_ID);
                    foreach (var wait in waitCols)
                    {
                        operstrator.CalculatorOnePickTask(wait.SelectMany(n => n.Value).ToList());
                    }
                }
            }
            // This is read after all groups, so it holds what the one calculator instance gathered
            // across every call.
            this.pieceContainerArrangeList.AddRange(operstrator.ContainerArrangesList);
        }


        protected bool IsDistributionByCustomer
        {
            get { return Template.DISTRIBUTION_MODE == "20"; }
        }


        private void SplitDetail(WavePickTaskInfo detail, WavePickTaskInfo split)
        {
            // The detail must already be in one list of dic, and the split goes right after it:
            // [A, B] with detail A becomes [A, split, B].
            var keyValuePair = dic.FirstOrDefault(n => n.Value.IndexOf(detail) >= 0);

            int index = keyValuePair.Value.IndexOf(detail);

            keyValuePair.Value.Insert(index + 1, split);
        }
    }
}
