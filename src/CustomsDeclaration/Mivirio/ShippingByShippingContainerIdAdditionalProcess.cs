/*
 * Follow-up step for shipping by a shipping container id, built as a data processor over shipping
 * detail history rows. The constructor resolves a repository and a unit of work from the work
 * context. Init stores the container id, and the login user is read from the session once and then
 * reused. Exceute is the entry point that takes the shipped lines.
 */
using DAMODEL;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.Framework.BaseApp;
using Quantum.Framework.Core.CommonModels;
using Quantum.Framework.Core.Unity;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 转运容器
    /// </summary>
    public class ShippingByShippingContainerIdAdditionalProcess : IDataProcessor<shipping_detail_history>
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Resolved next to the repository so the step can share the caller's unit of work for the
        /// scmwmsContext database context.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public ShippingByShippingContainerIdAdditionalProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        private string shippingContainerId;
        private DTO_LOGIN_USER_INFO loginUser;

        /// <summary>
        /// Lazy cache: the first read fetches the user from UserContext and later reads return the
        /// stored object. A null result is not cached, so the next read asks the session again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (this.loginUser == null)
                {
                    this.loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }
                return this.loginUser;
            }
        }

        /// <summary>
        /// Only stores the id; no lookup or validation happens here.
        /// </summary>
        public void Init(string shippingContainerId)
        {
            this.shippingContainerId = shippingContainerId;
        }

        /// <summary>
        /// What shipping by a transfer container does to the container and its shipped lines
        /// afterwards is not shown in this tree (nothing calls this process).
        /// </summary>
        public void Exceute(List<shipping_detail_history> data)
        {
            throw new System.NotSupportedException("ShippingByShippingContainerIdAdditionalProcess.Exceute is not in this tree.");
        }
    }
}
