using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.Allocate;

/// <summary>
/// 库存分配处理器
/// </summary>
public interface IAllocateDataProcessor
{
    /// <summary>
    /// 分配库存数据
    /// </summary>
    /// <param name="detail">出库订单行</param>
    /// <param name="qty">分配数量，未指定会使用出库订单行原始分配数量</param>
    /// <returns>分配结果信息</returns>
    List<AllocateInvData> Allocate(shipping_order_detail detail, decimal? qty = null);
}
