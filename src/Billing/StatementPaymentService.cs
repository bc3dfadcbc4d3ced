/*
 * Declares the billing service that handles statement payments; this part holds only the work
 * context, the repository field and the constructor that stores the context before running
 * InitUnity.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.QuantityCompute;
using SCM.WMS7.DTO.Biling;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Receive;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.DAL;
using SCM.WMS7.Service.IService;
using static SCM.Contract.WMS7.EnumValue.Billing;

namespace SCM.WMS7.Service.Billing
{
    public partial class StatementPaymentService:IStatementPaymentService
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        /// <summary>
        /// Built from the container with the warehouse work context.
        /// </summary>
        public StatementPaymentService(IWmsWorkContext unity)
        {
            this._unity = unity;
            // Runs only after _unity is assigned, so InitUnity can already read the context.
            this.InitUnity();
        }
    }
}
