/*
 * Supplies an extra status string and an extra UDFSettingDTO for a given
 * shipping_equipment_detail.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess
{
    public interface IShippingEquipmentDetailExtra
    {
        string GetExtraStatus(shipping_equipment_detail detail);

        UDFSettingDTO GetExtraUdf(shipping_equipment_detail detail);
    }
}
