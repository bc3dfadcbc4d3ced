/*
 * Gives data access for billing_contract_payment_mode records. It relies entirely on
 * RepositoryBase, forwarding the CRUD repository and unit of work to its constructor.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class BillingContractPaymentModeRepository : RepositoryBase<billing_contract_payment_mode>, IBillingContractPaymentModeRepository
    {
        public BillingContractPaymentModeRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
