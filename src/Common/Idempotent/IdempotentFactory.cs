using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Idempotent
{
    /// <summary>
    /// 幂等工厂
    /// </summary>
    public partial class IdempotentFactory : IIdempotentFactory
    {
        /// <summary>
        /// Work context kept for creating idempotency instances.
        /// </summary>
        IWmsWorkContext workWork;
        public IdempotentFactory(IWmsWorkContext workWork)
        {
            this.workWork = workWork;
        }

        /// <summary>
        /// The idempotency check for orders of type T, set up with obj: by OMS id for VAS orders;
        /// other order types have no check (EmptyIdempotent).
        /// </summary>
        public IIdempotent Create<T>(object obj) where T : class, new()
        {
            IIdempotent idempotent;
            if (typeof(T) == typeof(Model.Models.vas_order))
            {
                idempotent = new OMSVasOrderIdempotent(workWork.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.vas_order>>(), workWork.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>());
            }
            else
            {
                idempotent = new EmptyIdempotent();
            }
            idempotent.Init(obj);
            return idempotent;
        }

    }
}
