/*
 * Repository for vinventory records. Everything is inherited from RepositoryBaseExtend; the
 * constructor only passes its dependencies to the base.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class VinventoryRepository : RepositoryBaseExtend<vinventory>, IVinventoryRepository
	{
		public VinventoryRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
		{
		}
	}
}
