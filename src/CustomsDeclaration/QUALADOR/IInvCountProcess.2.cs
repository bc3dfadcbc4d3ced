/*
 * Declares an inventory count process. It registers an order, fetches count details for a
 * location, and confirms a quantity for each count detail.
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
