/*
 * Gives data access for lpn records through RepositoryBaseExtend. Inserts therefore reset record
 * info and then auto-fill the entity through the BaseService, while updates are only auto-filled
 * before being saved.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class LpnRepository : RepositoryBaseExtend<lpn>, ILpnRepository
    {
        public LpnRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {

        }
    }
}
