/*
 * Gives data access for relay_rule_set_detail records. Every query and write operation is
 * inherited from RepositoryBase, which receives the CRUD repository and unit of work.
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
    public class RelayRuleSetDetailRepository : RepositoryBase<relay_rule_set_detail>, IRelayRuleSetDetailRepository
    {
        public RelayRuleSetDetailRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
