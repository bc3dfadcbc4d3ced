/*
 * Putaway strategy contract: Init binds a strategy record to one putaway detail, IsVaild and
 * IsVaildLoc give boolean checks, and Providers exposes PutawayStrategyProvider items.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    public interface IPutawayStrategy
    {
        void Init(putaway_strategy strategy, putaway_detail data);

        bool IsVaild();

        bool IsVaildLoc(string locId);

        string GetRuleCondition();

        void SetProcessingTask(List<putaway_task_detail> tasks);

        List<PutawayStrategyProvider> Providers { get; }

        void SetOptions(PtStrategyOptions options);
    }
}
