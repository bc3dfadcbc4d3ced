using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Inv.Replenishment;

/// <summary>
/// Handles one replenishment record; call Init before the other members.
/// </summary>
public interface IReplenishmentService: IHasUdfSetting
{
    /// <summary>
    /// Loads the replenishment record with this id.
    /// </summary>
    void Init(string replenishmentId);

    /// <summary>
    /// 检查记录是否存在
    /// </summary>
    void CheckExist();
    
    /// <summary>
    /// 确认补货
    /// </summary>
    /// <param name="qty">传入正数</param>
    void Confirm(decimal qty);

    /// <summary>
    /// Saves the user-defined field values on the record.
    /// </summary>
    void UpdateUdf(UDFSettingDTO udf);
}
