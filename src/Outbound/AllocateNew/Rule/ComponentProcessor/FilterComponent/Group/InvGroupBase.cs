/*
 * Splits rows into groups through ToGroup and walks them with a cursor. Group rebuilds the groups
 * and resets the cursor to 0. GroupInvs returns the current group's rows, and NextGroup advances
 * the cursor without checking bounds.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    public abstract class InvGroupBase : IInvGroup
    {
        private List<GroupInv> groupInvs;
        private int currentGroupIndex;

        /// <summary>
        /// True only while a later group exists; with 3 groups and the cursor at 2 it is false.
        /// </summary>
        public bool HasNextGroup => currentGroupIndex < groupInvs.Count - 1;

        public List<vinventory> GroupInvs => groupInvs[currentGroupIndex].Items;

        protected abstract List<GroupInv> ToGroup(List<vinventory> invs);

        public void Group(List<vinventory> invs)
        {
            groupInvs = ToGroup(invs);
            currentGroupIndex = 0;
        }

        public void NextGroup()
        {
            currentGroupIndex++;
        }
    }
}
