using System.Collections.Generic;
using System.Linq;
using Dapper;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Holds each inventory's available quantity apart from the entity until GetVinventories writes
    /// it back.
    /// </summary>
    public class AssignInvDefault : IAssignInv
    {
        Dictionary<vinventory, decimal> invs;

        /// <summary>
        /// A provider under which no stock is valid (no inventory rows): the fallback when a caller hands none.
        /// </summary>
        public static AssignInvDefault AllInvalid
        {
            get
            {
                var assignInv = new AssignInvDefault();
                assignInv.SetVinventories(new List<vinventory>());
                return assignInv;
            }
        }
        public void SetVinventories(List<vinventory> invs)
        {
            // AVAILABLE_QTY must be non-null on every item. Duplicate references throw.
            this.invs = invs.ToDictionary(n => n, n => n.AVAILABLE_QTY.Value);
        }

        public List<vinventory> GetVinventories()
        {
            foreach (var kv in invs)
            {
                kv.Key.AVAILABLE_QTY = kv.Value;
            }
            return invs.Keys.ToList();
        }
    }
}
