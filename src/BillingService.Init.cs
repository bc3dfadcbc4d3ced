using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费管理: the work context's services that the other pieces of the class use.
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        private IDbFactory _dbFactoryValue;

        /// <summary>The database factory given to the constructor, else the work context's.</summary>
        private IDbFactory _dbFactory => _dbFactoryValue ??= _unity.Resolve<IDbFactory>();

        /// <summary>
        /// Takes every other constructor's dependency too, so a container picks this one.
        /// </summary>
        public BillingService(IWmsWorkContext unity, IDbFactory dbFactory = null)
        {
            _unity = unity;
            _dbFactoryValue = dbFactory;
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            _ipayableService = unity.Resolve<IPayableService>();
            _ireceivableService = unity.Resolve<IReceivableService>();
            mqTool = unity.Resolve<MessageTool>();
            _user = UserContext.GetLoginUser();
        }
    }
}
