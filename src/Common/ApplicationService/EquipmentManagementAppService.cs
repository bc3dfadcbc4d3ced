/*
 * Equipment management service that holds the work context, a CRUD repository and the two
 * unit-of-work objects passed to its constructor. It satisfies IAppService by exposing the
 * unit-of-work objects through read-only properties.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 设备管理应用服务
    /// </summary>
    public class EquipmentManagementAppService : IAppService
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// Set once by the constructor and not exposed by any property.
        /// </summary>
        private CrudRepositoryBase repo;

        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        public EquipmentManagementAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// Returns the same instance given to the constructor; there is no setter.
        /// </summary>
        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }
    }
}
