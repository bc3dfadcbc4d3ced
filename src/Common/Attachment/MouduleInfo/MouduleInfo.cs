/*
 * Declares the abstract provider that expands a ModuleSourceInfo into ModuleInfo entries. It also
 * declares the factory that chooses the provider from the source's related type.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Attachment;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Attachment.MouduleInfo
{
    public abstract class MouduleInfo : IMouduleInfo
    {
        private readonly IWmsWorkContext unity;

        public MouduleInfo(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
        }

        public abstract List<ModuleInfo> GetMouduleInfo(ModuleSourceInfo moduleSourceInfo);
    }

    public class MouduleInfoFactory : IMouduleInfoFactory
    {
        private readonly IWmsWorkContext unity;
        private readonly Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser;
        public MouduleInfoFactory(IWmsWorkContext unity)
        {
            this.loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            this.unity = unity;
        }

        /// <summary>
        /// Only the ShippingPickDetail related type has a provider. Any other type throws a
        /// BusinessException that names the type. The repository is resolved from the work context
        /// on each call.
        /// </summary>
        public IMouduleInfo CreateMouduleInfoProvide(ModuleSourceInfo moduleSourceInfo)
        {
            switch (moduleSourceInfo.Relatedtype)
            {
                case SCM.WMS7.DTO.Enum.MercyType.ShippingPickDetail:
                    return new ShippingPickDetailModuleInfo(unity, unity.Resolve<CrudRepositoryBase>());
                default:
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"Unsupported attachment related type {moduleSourceInfo.Relatedtype}");
            }
        }
    }
}
