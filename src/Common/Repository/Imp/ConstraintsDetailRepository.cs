/*
 * Gives data access for constraints_detail records. All reads and writes come unchanged from
 * RepositoryBase, constructed with the CRUD repository and unit of work.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class ConstraintsDetailRepository : RepositoryBase<constraints_detail>, IConstraintsDetailRepository
    {
        public ConstraintsDetailRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
            
        }
    }
}
