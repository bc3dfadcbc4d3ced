/*
 * Gives data access for task_scheduler_rule_strategy records with inserts and updates auto-filled
 * by RepositoryBaseExtend. The constructor receives fillService last yet forwards it to the base
 * first, matching the base parameter order.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class TaskSchedulerRuleStrategyRepository : RepositoryBaseExtend<task_scheduler_rule_strategy>, ITaskSchedulerRuleStrategyRepository
    {
        public TaskSchedulerRuleStrategyRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService fillService) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
