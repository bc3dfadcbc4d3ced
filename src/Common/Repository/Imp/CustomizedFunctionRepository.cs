/*
 * Repository for customized_function records. All behaviour comes from RepositoryBaseExtend; the
 * constructor only forwards the fill service, the CRUD repository and the unit of work.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class CustomizedFunctionRepository : RepositoryBaseExtend<customized_function>, ICustomizedFunctionRepository
    {
        public CustomizedFunctionRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
