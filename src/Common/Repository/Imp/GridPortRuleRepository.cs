/*
 * Gives data access for grid_port_rule records. It adds nothing of its own: every operation is
 * inherited from RepositoryBase, built from the repository and unit of work.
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
    public class GridPortRuleRepository : RepositoryBase<grid_port_rule>, IGridPortRuleRepository
    {
        public GridPortRuleRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
