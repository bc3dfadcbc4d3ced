/*
 * Gives data access for slotting_adj_status records through RepositoryBaseExtend. Inserts reset
 * record info and auto-fill each entity through the BaseService, and updates are auto-filled
 * before being passed to the repository.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extensions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class SlottingAdjStatusRepository : RepositoryBaseExtend<slotting_adj_status>, ISlottingAdjStatusRepository
    {
        public SlottingAdjStatusRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
