/*
 * Declares one method that splits an inventory list into a list of GroupInv groups.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group
{
    public interface IAllocateInvGroup
    {
        List<GroupInv> Groups(List<vinventory> invs);
    }
}
