/*
 * Declares the billing service that handles statement receipts; this part holds the work context,
 * a repository field, a unit-of-work field and the constructor. The constructor stores the context
 * and then calls InitUnity, so any setup InitUnity does sees the context given here.
 */
using Quantum.Framework;
using Quantum.Framework.WebApp.Services;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.EnumValue;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.QuantityCompute;
using SCM.WMS7.DTO.Biling;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.DTO.Others.SCMCommonSet;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Receive;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.DAL;
using SCM.WMS7.Service.IService;
using static SCM.Contract.WMS7.EnumValue.Billing;

namespace SCM.WMS7.Service.Billing
{
    public partial class StatementReceiptService:IStatementReceiptService
    {
        /// <summary>
        /// The warehouse work context passed to the constructor.
        /// </summary>
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        protected UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Built from the container with the warehouse work context.
        /// </summary>
        public StatementReceiptService(IWmsWorkContext unity)
        {
            this._unity = unity;
            // Comes after the context is stored, since InitUnity runs with _unity already set.
            this.InitUnity();
        }
    }
}
