/*
 * Gives data access for task_assign_rule_set records. Every query and write operation is inherited
 * from RepositoryBase, which is constructed with the shared CRUD repository and unit of work.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class TaskAssignRuleSettingRepository : RepositoryBase<task_assign_rule_set>, ITaskAssignRuleSettingRepository
    {
        public TaskAssignRuleSettingRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
