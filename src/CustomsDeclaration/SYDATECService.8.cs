/*
 * Sets up a service's working state. The constructor takes a work context and resolves a CRUD
 * repository, a unit of work and a wrapped unit of work over the scmwms context from it. The
 * current login user is fetched on first use and then cached for the life of the instance.
 */
using SCM.WMS7.Service.ImportDeclaration;
using SCM.WMS7.Service.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.DynamicQuery;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.DBHelpers;
using Quantum.Framework.Core.DBHelpers.Dapper;
using Quantum.Framework.Core.StandardLib.Contracts;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message;
using SCM.Contract.WebApi.StandardApi;
using SCM.Contract.WebApi;
using SCM.Contract.RoleManage;
using SCM.Contract.Cloud;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.TMS7;
using SCM.Contract.Log;
using SCM.WMS7.Model.Models;
using SCM.Contract.Wms.Model;
using Quantum.FrameWorkCore.CustomsDeclarationExService.Customs;
using Newtonsoft.Json;
using SCM.Contract.WMS7.IService.Parameters;
using AutoMapper;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 服务：杂粮口木
    /// </summary>

    public  partial class SYDATECService
    {
        IWmsWorkContext unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// Each dependency is resolved once, here, so the repository and both units of work stay
        /// the same for as long as this service instance lives.
        /// </summary>
        public SYDATECService(IWmsWorkContext unity)
        {
            this.unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        DTO_LOGIN_USER_INFO _LoginUser;
        /// <summary>
        /// 登录用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // The user is looked up only while the cache is null. Later reads return the same
                // object, so a session change after the first read is not seen. A null result is
                // requested again on the next read.
                if (_LoginUser == null)
                {
                    _LoginUser = UserContext.GetLoginUser();
                }
                return _LoginUser;
            }
        }

        /// <summary>
        /// 失效
        /// </summary>
        public const string Failure = "失效";
    }
}
