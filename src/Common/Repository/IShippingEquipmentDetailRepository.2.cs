/*
 * Shipping equipment detail repository that adds GetDetails, looking up details for a list of
 * equipment numbers.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IShippingEquipmentDetailRepository : IRepository<shipping_equipment_detail>
    {
        List<shipping_equipment_detail> GetDetails(List<string> equipmentNos);
    }
}
