/*
 * Recognises completed outbound stock-up device tasks from the WMS module that carry an order ID,
 * then checks their details and builds the stock-up completed event. The checks in IsMatched run
 * in order, and the detail lookup is reached only when all the earlier checks pass.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class OutBoundStockUpCompletedEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched => args =>
        {
            if (TheTaskIsCompleted(args))
            {
                if (args.Task.TASK_TYPE == DeviceTaskType.OutBoundStockUp.ToString())
                {
                    // An order ID that is null, empty or whitespace fails the match.
                    if (args.Task.MODULE == Module.WMS.ToString()
                             && !string.IsNullOrWhiteSpace(args.Task.ORDER_ID))
                    {
                        return MatchTaskDetail(args.Task);
                    }
                }
            }
            return false;
        };

        public override Func<EventArgs, BaseEvent> BuildEvent => args =>
            new OutBoundStockUpCompletedEvent(args);

        /// <summary>
        /// 匹配任务明细
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool MatchTaskDetail(DeviceInterActiveTaskQueryDTO task)
        {
            //获取生成合单任务时的上架任务类型
            var taskTypes = DeviceTaskSetting.Srearch(null).Select(a => a.TaskType).ToList();
            // A detail qualifies if DITD_UDF1 is one of the configured task types and DITD_UDF3 is
            // "E"; one such detail is enough, and an empty list returns false.
            return task.Details.Exists(d =>
                taskTypes.Contains(d.DITD_UDF1) && d.DITD_UDF3 == "E");
        }
    }
}
