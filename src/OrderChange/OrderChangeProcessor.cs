/*
 * Sets the status of an order change history record. Fail only changes the in-memory entity;
 * nothing is saved here.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;

namespace SCM.WMS7.Service.OrderChange
{
    public class OrderChangeProcessor : IOrderChangeProcessor
    {
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private IOrderChangeHistoryRepository historyRepository;
        public OrderChangeProcessor(IOrderChangeHistoryRepository historyRepository, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unitOfWorkWrap=unitOfWorkWrap;
            this.historyRepository=historyRepository;
        }

        public void Fail(order_change_history data)
        {
            // The stored value is the enum's ordinal, not its name.
            data.STATUS = OrderChangeHistoryStatus.EXECUTE_FAIL.Ordinal();
        }
    }
}
