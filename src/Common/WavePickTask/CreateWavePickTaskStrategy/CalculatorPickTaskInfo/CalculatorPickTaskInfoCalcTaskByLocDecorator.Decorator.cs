/*
 * Splits a wave's assigned pick details into pick tasks in two passes: a whole-case pass over
 * every detail, then a piece pass once per serial-flag group of the order SKUs. Both calculators
 * report splits through SplitDetail, which puts each new detail into the list of the waiting-list
 * line it came from, so dic must be built before either pass runs.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.Framework.Infrastructure.Pagination;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroupByLoc;
namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public class CalculatorPickTaskInfoCalcTaskByLocDecorator : CalculatorPickTaskInfoDecorator
    {
        /// <summary>
        /// Maps each waiting-list line to the list its ASSIGN_INFO_LIST returned at build time, so
        /// inserts here change that same list object.
        /// </summary>
        Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> dic;
        public CalculatorPickTaskInfoCalcTaskByLocDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void Decorator()
        {
            // 将数据 转换为 1行 1单行
            dic = skuOrderDetails.SelectMany(n => n.Value).ToDictionary(n => n, n => n.ASSIGN_INFO_LIST);
            // 将所有明细一次拿出来
            var templist = dic.SelectMany(n => n.Value).ToList();
            List<CalculatorTaskGroupAbstrator> dataGroupAbstrators = new List<CalculatorTaskGroupAbstrator>()
                {
                    unity.Resolve<CalculatorTaskWholeCaseGroup>(),
                };
            foreach (var item in dataGroupAbstrators)
            {
                item.NotifySplitDetails = SplitDetail;
                item.CalculatorOnePickTask(templist);
            }
            
            var skuids = skuOrderDetails.Keys.ToArray();
            // The key is true for non-serial SKUs (IS_SERIAL empty or "N"), so serial SKUs sort
            // first; Orders.First() throws if Orders is empty.
            var skuRuleList = ownerData.GetSkuRules(Orders.First().OWNER_ID, skuids)
                .GroupBy(n => string.IsNullOrEmpty(n.IS_SERIAL) || n.IS_SERIAL == "N")
                .OrderBy(n => n.Key == true ? 1 : 0);

            var operstrator = unity.Resolve<CalculatorTaskPieceGroup>();
            operstrator.NotifySplitDetails = SplitDetail;
            // 客户维度，因为SKUid是客户独有的，因此可以从里边直接判断是否同一个客户，直接按 SKU id 来即可
            List<WavePickTaskInfo> listAfterGroup = new List<WavePickTaskInfo>();
            foreach (var skus in skuRuleList)
            {
                // This buffer is reused and cleared so that each serial group becomes its own
                // piece pass.
                listAfterGroup.Clear();
                foreach (var item in skus)
                {
                    foreach (var wait in skuOrderDetails[item.SKU_ID])
                    {
                        wait.ASSIGN_INFO_LIST.ForEach(n => n.IsEA = wait.IsEA);
                        listAfterGroup.AddRange(wait.ASSIGN_INFO_LIST);
                    }
                }
                operstrator.CalculatorOnePickTask(listAfterGroup);

            }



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
