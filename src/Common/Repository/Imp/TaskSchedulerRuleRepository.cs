/*
 * Gives data access for task_scheduler_rule records with auto-filled inserts and updates from
 * RepositoryBaseExtend. The constructor takes fillService last but passes it to the base first.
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
    public class TaskSchedulerRuleRepository : RepositoryBaseExtend<task_scheduler_rule>, ITaskSchedulerRuleRepository
    {
        public TaskSchedulerRuleRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService fillService) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
