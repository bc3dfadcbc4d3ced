/*
 * Gives data access for location_converge_rule_detail records. Every query and write operation is
 * inherited from RepositoryBase, which is constructed with the shared CRUD repository and unit of
 * work.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class LocationConvergeRuleDetailRepository : RepositoryBase<location_converge_rule_detail>, ILocationConvergeRuleDetailRepository
    {
        public LocationConvergeRuleDetailRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
