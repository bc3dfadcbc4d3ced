/*
 * Gives data access for billing_pay_statement records. Every operation is inherited from
 * RepositoryBase, which is built from the CRUD repository and unit of work passed here.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class BillingPayStatementRepository : RepositoryBase<billing_pay_statement>, IBillingPayStatementRepository
    {
        public BillingPayStatementRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
