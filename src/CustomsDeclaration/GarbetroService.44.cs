using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.IService;
using SCM.WMS7.DAO;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Infrastructure.BeanUtils;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Newtonsoft.Json;
using Quantum.Applications;
using SCM.WMS7.DTO.Api.Fst;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.EFEx.DynamicSearchEX;
using Quantum.FrameWorkCore.EFEx.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Update;
using Nest;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Customer-specific WMS service that implements IGarbetroService and is exposed through
    /// IAppService. The metadata factory and EF context are passed to BaseService, so any shared
    /// query behaviour comes from the base class.
    /// </summary>
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Holds the context instance the service was made with (the framework's BaseService
        /// here takes no constructor arguments; both are optional, so the container can make the
        /// service without them).
        /// </summary>
        private readonly wmsEfContext wmsContext;

        /// <remarks>The work context gives the repository, unit of work, warehouse, user and owner cache the class's fields hold (nothing set them).</remarks>
        public GarbetroService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.DynamicSearchEX.Meta.MetaFactory _metaFactory = null,
            wmsEfContext _wmsEfContext = null)
        {
            wmsContext = _wmsEfContext;
            _unity = unity;
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            _whModel = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            _cacheOwnerInfo = unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>();
            _allocationProc = unity.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>();
            _pickProc = unity.Resolve<SCM.WMS7.Service.Common.Processor.PickProcessor>();
            _nextNumberGenService = NextNumGenService.GetInstance();
            _containerService = unity.Resolve<SCM.WMS7.Service.Outbound.ShippingContainerService>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _skuPackService = unity.Resolve<ISkuPackService>();
            _outboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            _distributeService = unity.Resolve<DistributeService>();
            _invMoveService = unity.Resolve<SCM.WMS7.Service.Inv.InvMoveService>();
            _baseService = unity.Resolve<BaseInfoService>();
            _inboundfunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
            _InvcountStatus = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.INV_COUNT_STATUS, unity);
            _invcountMode = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.INV_COUNT_MODE, unity);
            _incommonMethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
            skipPickGroupIds = new List<string>();
        }
    }
}
