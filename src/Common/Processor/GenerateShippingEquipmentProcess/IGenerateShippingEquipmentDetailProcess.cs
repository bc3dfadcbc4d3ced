/*
 * Produces shipping_equipment_detail rows as a list, taking no input at call time.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess
{
	public interface IGenerateShippingEquipmentDetailProcess
	{
		List<shipping_equipment_detail> GetProcessData();
	}
}
