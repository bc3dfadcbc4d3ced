/*
 * Declares a replenishment service, initialised with a replenishment id, that can check existence,
 * confirm a quantity and update user-defined fields.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Inv.Replenishment
{
    /// <summary>
    /// 补货
    /// </summary>
    public interface IReplenishmentService : IHasUdfSetting
    {
        void Init(string replenishmentId);
        void CheckExist();
        void Confirm(decimal qty);
        void UpdateUdf(UDFSettingDTO udf);
    }
}
