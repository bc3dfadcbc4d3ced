using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Supplies the inventory rows that allocation may draw from.
    /// </summary>
    public interface IAssignInv
    {
        List<vinventory> GetVinventories();
    }
}
