/*
 * Inventory count steps: register an order, look up a location's count detail, and confirm decimal
 * quantities per inv_count_detail.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    public interface IInvCountProcess
    {
        void Register(string orderId);

        InvCountDetailQueryDTO GetInvCountLoc(string loc);

        void Confirm(Dictionary<inv_count_detail, decimal> datas);
    }
}
