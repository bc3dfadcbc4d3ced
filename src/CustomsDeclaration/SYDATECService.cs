/*
 * Part of SYDATECService that holds its shared data-access state (work context, repository, unit
 * of work and wrapper) and the login user, which is fetched from UserContext on first read and
 * then cached for the instance.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WMS7.DTO.CustomsDeclaration;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        private Quantum.Framework.IWmsWorkContext unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// Backing cache for LoginUser. It stays null until that property is first read, so read
        /// the property instead.
        /// </summary>
        private DTO_LOGIN_USER_INFO _LoginUser;
        public const string Failure = "失效";

        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // The lookup runs once per instance. If GetLoginUser returns null, it runs again
                // on the next read.
                if (_LoginUser == null)
                {
                    _LoginUser = UserContext.GetLoginUser();
                }
                return _LoginUser;
            }
        }
    }
}
