using Quantum.Framework;
using Quantum.Framework.CommandStack;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Asset service that implements IAssetsManagerService on top of BaseService.
    /// </summary>
    public class AssetsManagerService : BaseService, IAssetsManagerService
    {
        private IWmsWorkContext _unity = null;
        CrudRepositoryBase _crud;
        /// <summary>
        /// The unit of work is bound to the scmwmsContext Entity Framework Core context type.
        /// </summary>
        UnitOfWork<Model.Models.scmwmsContext> _unitofWork = null;
    }
}
