/*
 * Adds to the generic repository a lookup that returns shipping_equipment_detail rows for a list
 * of equipment numbers.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IShippingEquipmentDetailRepository : IRepository<shipping_equipment_detail>
    {
        List<shipping_equipment_detail> GetDetails(List<string> equipmentNos);
    }
}
