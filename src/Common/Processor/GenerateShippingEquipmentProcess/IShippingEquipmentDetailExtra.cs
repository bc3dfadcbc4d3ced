/*
 * Supplies an extra status string and UDF settings for each shipping_equipment_detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess
{
	public interface IShippingEquipmentDetailExtra
	{
		string GetExtraStatus(shipping_equipment_detail detail);

		SCM.WMS7.DTO.Api.UDFSettingDTO GetExtraUdf(shipping_equipment_detail detail);
	}
}
