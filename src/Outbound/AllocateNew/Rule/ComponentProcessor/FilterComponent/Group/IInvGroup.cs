/*
 * Group takes a vinventory list, after which GroupInvs exposes one group at a time and NextGroup
 * with HasNextGroup step through the rest.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    /// <summary>
    /// 库存分组
    /// </summary>
    public interface IInvGroup
    {
        bool HasNextGroup { get; }

        List<vinventory> GroupInvs { get; }

        void Group(List<vinventory> invs);

        void NextGroup();
    }
}
