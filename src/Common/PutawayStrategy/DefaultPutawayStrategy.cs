/*
 * A putaway strategy that restricts nothing. It ignores every input it is given and adds no rule
 * condition. Every validity check, for the strategy and for each location, returns true.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    public class DefaultPutawayStrategy : IPutawayStrategy
    {
        /// <summary>
        /// A new empty list is built on every read, so items added to the returned list are not
        /// kept.
        /// </summary>
        public List<PutawayStrategyProvider> Providers => new List<PutawayStrategyProvider>();

        public void Init(putaway_strategy strategy, putaway_detail data)
        {
        }

        public void SetProcessingTask(List<putaway_task_detail> tasks)
        {
        }

        public string GetRuleCondition()
        {
            return string.Empty;
        }

        public bool IsVaild()
        {
            return true;
        }

        public bool IsVaildLoc(string locId)
        {
            return true;
        }
        public void SetOptions(PtStrategyOptions options) { }
    }
}
