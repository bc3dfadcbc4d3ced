using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public partial class CalculatorPickTaskInfoCalcRunningNoDecorator
    {
        /// <summary>
        /// A running number recorded before: the key it was recorded under (the wave nbr for task ids
        /// that carry no order id) and the highest number given.
        /// </summary>
        public class RunningNoTask
        {
            public string SHIPPING_ORDER_ID { get; set; }
            public decimal? MAX_SEQ_NO { get; set; }
        }

        /// <summary>
        /// The running numbers recorded before, which numbering continues after; given by whoever chains the
        /// decorator (no table of this tree keeps running numbers), none by default.
        /// </summary>
        public List<RunningNoTask> runningNoTasks { get; set; } = new List<RunningNoTask>();

        /// <summary>
        /// The order lines and the infos they hold whose info got a running number.
        /// </summary>
        private readonly List<KeyValuePair<WavePickTaskWaitingList, List<WavePickTaskInfo>>> splitRemovedDetails = new List<KeyValuePair<WavePickTaskWaitingList, List<WavePickTaskInfo>>>();

        /// <summary>
        /// The assigned pick infos of every order line, each stamped with the order of its line.
        /// </summary>
        private List<List<WavePickTaskInfo>> waitAssignInfoLists
        {
            get
            {
                return skuOrderDetails.SelectMany(x => x.Value).Select(n =>
                {
                    n.ASSIGN_INFO_LIST.ForEach(m => m.ShippingOrderId = n.SHIPPING_ORDER_ID);
                    return n.ASSIGN_INFO_LIST;
                }).ToList();
            }
        }

        /// <summary>
        /// Each order line with the infos it holds (as CalculatorPickTaskInfoCalcTaskDecorator keeps them).
        /// </summary>
        private Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> splitDetails
        {
            get { return skuOrderDetails.SelectMany(x => x.Value).ToDictionary(n => n, n => n.ASSIGN_INFO_LIST); }
        }

        /// <summary>
        /// The order lines whose piece picks were merged into whole cases (an info in CombineCase mode).
        /// </summary>
        private List<WavePickTaskWaitingList> mutilPiecePickCaseDetails
        {
            get { return skuOrderDetails.SelectMany(x => x.Value).Where(n => n.ASSIGN_INFO_LIST.Any(m => m.Mode == WavePickTaskMode.CombineCase)).ToList(); }
        }
    }
}
