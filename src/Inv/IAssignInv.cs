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

        /// <summary>
        /// The build step the app services run before they read GetVinventories (buildInventoryProcess?.Exceute()). The
        /// providers in the tree read their stock inside GetVinventories, so by default there is nothing to run first.
        /// </summary>
        void Exceute() { }
    }
}
