/*
 * Creates the order-priority sorter; it returns an EVMENIXDistributeOrderPriorSort built from the
 * work context and a CrudRepositoryBase resolved from that same context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Common.DistributeSort
{
    public class OrderPriorSortFactory : IOrderPriorSortFactory
    {
        private IWmsWorkContext unity;
        private DTO_LOGIN_USER_INFO loginUser;

        public OrderPriorSortFactory(IWmsWorkContext unity)
        {
            // The login user is read once, when the factory is built, not on each create call.
            this.loginUser = UserContext.GetLoginUser();
            this.unity = unity;
        }

        /// <summary>
        /// The order priority sort (EVMENIXDistributeOrderPriorSort is the one implemented).
        /// </summary>
        public IOrderPriorSort CreateOrderPriorSort()
        {
            return new EVMENIXDistributeOrderPriorSort(unity, unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>());
        }
    }
}
