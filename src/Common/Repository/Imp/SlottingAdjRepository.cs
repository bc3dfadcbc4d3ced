/*
 * Gives data access for slotting_adj records through RepositoryBaseExtend. Inserts reset record
 * info and auto-fill each entity through the BaseService, and updates are auto-filled before being
 * saved.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class SlottingAdjRepository : RepositoryBaseExtend<slotting_adj>, ISlottingAdjRepository
    {
        public SlottingAdjRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {

        }
    }
}
