/*
 * Returns a decimal distributed quantity for one v_shipping_detail_list row; implementations are
 * chosen through the factory by type.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    /// <summary>
    /// 出库明细构建已计算数量来自于哪里
    /// </summary>
    public interface IOrderDetailCalcDistributedQty
    {
        decimal Calc(v_shipping_detail_list vdetail);
    }

}
