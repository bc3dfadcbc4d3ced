/*
 * GetVinventories takes no arguments and returns a list of vinventory rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    public interface IAssignInv
    {
        List<vinventory> GetVinventories();
    }
}
