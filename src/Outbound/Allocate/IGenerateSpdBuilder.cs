using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.Allocate;

/// <summary>
/// 生成SPD记录的生产器
/// </summary>
public interface IGenerateSpdBuilder
{
    /// <summary>
    /// 根据出库订单行及分配后结果生成SPD记录信息
    /// </summary>
    /// <param name="detail">出库订单信息</param>
    /// <param name="allocateDatas">分配结果信息</param>
    /// <returns></returns>
    List<ShippingPickDetailQueryDTO> Generate(shipping_order_detail detail, List<AllocateInvData> allocateDatas);
}
