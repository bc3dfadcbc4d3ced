/*
 * When a replenishment is deleted, Init records its id and Exceute loads that replenishment and
 * passes it to the shipping order service, which rolls back the replenishment quantity and status
 * it had put on the related shipping orders.
 */
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.Processor.Replenishment.DeleteAdditionProcessor
{
    /// <summary>
    /// 补货单删除时，追加的缺失账
    /// 扣减出库单的补货数
    /// </summary>
    public class ReplenishmentDeductionRepQtyProcessor : IMutilOrderCommandProcessor
    {
        string replenishmentId;
        CrudRepositoryBase repo;
        ShippingOrderService service;//自建的service
        public ReplenishmentDeductionRepQtyProcessor( CrudRepositoryBase repo, ShippingOrderService service)
        {
           
            this.repo = repo ;
            this.service = service;
        }

        public void Init(string orderId)
        {
            replenishmentId = orderId;
        }
        public void Exceute()
        {
           
            // The id from Init is used as is; whatever GetByID returns goes straight to the
            // service.
            var currentReplenishment=repo.GetByID<replenishment>(replenishmentId);//当前要删除的删除补货单
            //更改出库单的补货数量，补货状态,将补货做取消回原
            service.CancelRelatedReplenishment(currentReplenishment);

            
          
           

        }
    }
}
