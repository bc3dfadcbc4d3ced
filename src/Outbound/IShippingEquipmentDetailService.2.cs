/*
 * Declares a shipping equipment detail service bound to an order id by Init. It creates details or
 * loads an existing one, and sets user-defined fields and the equipment status.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Outbound
{
    public interface IShippingEquipmentDetailService
    {
        void Init(string orderId);
        void Create(ShippingEquipmentDetailEditDTO data);
        void InitDetail(shipping_equipment_detail detail);
        void SetUdf(UDFSettingDTO udf);

        void UpdateShippingEquipmentStatus(string status);
    }
}
