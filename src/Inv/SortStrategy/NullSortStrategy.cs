/*
 * Returns the inventory list unchanged, for places that need a sort strategy but no reordering.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SortStrategy
{
    /// <summary>
    /// 空操作
    /// </summary>
    public class NullSortStrategy : ISortStrategy
    {
        public List<vinventory> Sort(List<vinventory> invs)
        {
            return invs;
        }
    }
}
