/*
 * GetVinventories returns the same list that was passed to SetVinventories, unchanged, or null if
 * it was never called.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.Inv
{
    public class DefaultAssignInvProvide : IAssignInv
    {
        List<vinventory> invs;
        public void SetVinventories(List<vinventory> invs)
        {
            this.invs = invs;
        }

        public List<vinventory> GetVinventories()
        {
            return invs;
        }
    }
}
