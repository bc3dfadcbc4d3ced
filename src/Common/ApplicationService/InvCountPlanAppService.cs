/*
 * Inventory count plan service that stores the work context and two unit-of-work objects, and
 * returns the unit-of-work objects through read-only properties to satisfy IAppService. It also
 * holds a check that a plan edit carries its plan id.
 */
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.Grpc.Client;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.VAS.InvCountOrder.InvCount;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 盘点计划服务
    /// </summary>
    public class InvCountPlanAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        public InvCountPlanAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        /// <summary>
        /// Needs a non-null entity, since a null one throws NullReferenceException when the
        /// property is read.
        /// </summary>
        private void CheckRequired(InvCountPlanEditDTO entity)
        {
            // Null and "" both fail, but a whitespace-only id such as " " passes because
            // IsNullOrEmpty does not trim.
            if (string.IsNullOrEmpty(entity.INV_COUNT_PLAN_ID))
            {
                // The message fills the required-field template with the INV_COUNT_PLAN_ID label.
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("INV_COUNT_PLAN_ID")));
            }
        }
    }
}
