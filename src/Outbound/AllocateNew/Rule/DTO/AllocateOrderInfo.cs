/*
 * One order line served by an allocation, with the quantity it can still receive.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    public class AllocateOrderInfo {
        /// <summary>
        /// 预配单明细对象
        /// </summary>
        public shipping_order_detail OrderDetail { get; set; }

        public decimal CanAllocateQty { get; set; }
    }
}
