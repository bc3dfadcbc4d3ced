using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound;

/// <summary>
/// 智能设备任务处理
/// </summary>
public interface IShippingEquipmentDetailService
{
    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="orderId">智能设备任务Id</param>
    void Init(string orderId);

    /// <summary>
    /// 创建
    /// </summary>
    /// <param name="data"></param>
    void Create(ShippingEquipmentDetailEditDTO data);

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="detail">智能设备任务明细</param>
    void InitDetail(shipping_equipment_detail detail);

    /// <summary>
    /// Sets user-defined fields on the device task detail.
    /// </summary>
    void SetUdf(UDFSettingDTO udf);

    /// <summary>
    /// 更新智能设备明细状态
    /// </summary>
    /// <param name="status"></param>
    void UpdateShippingEquipmentStatus(string status);
}
