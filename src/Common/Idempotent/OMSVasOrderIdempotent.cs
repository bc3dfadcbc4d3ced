/*
 * Applies the OMS idempotency check to vas_order, reading and matching on OMS_VAS_ID instead of
 * the base class's OMS_ORDER_ID.
 */
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Idempotent
{
    /// <summary>
    /// OMS增值单幂等
    /// </summary>
    public class OMSVasOrderIdempotent : OMSIdempotent<vas_order>
    {
        public OMSVasOrderIdempotent(CrudRepository<vas_order> repo, UnitOfWork<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
        protected override string OmsIdField => "OMS_VAS_ID";
    }
}
