/*
 * Returns generated shipping_equipment_detail records from a single parameterless call.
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
