/*
 * Holds the work context, unit of work and unit-of-work wrapper passed in by the container for the
 * location usage service. The class has no other members; it stores the three values and exposes
 * the two units of work through read-only properties.
 */
using Quantum.Framework;
using Quantum.Framework.Common.ExceptionManagement;
using Quantum.Framework.Infrastructure.EFEx;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Repository;
using Quantum.Framework.Common.Mapping;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Common;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 库位使用率
    /// </summary>
    public class LpnLocUsedAppService : IAppService
    {
        public LpnLocUsedAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        private IWmsWorkContext unity;

        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// Both properties return the instances given to the constructor; nothing here creates or
        /// replaces them.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return unitOfWork; } }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get { return unitOfWorkWrap; } }
    }
}
