/*
 * A filter step that returns the inventory list unchanged, passing every row through.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public class NullFilterStrategy : IFilterStrategy
    {
        public List<vinventory> Filter(List<vinventory> invs)
        {
            return invs;
        }
    }
}
