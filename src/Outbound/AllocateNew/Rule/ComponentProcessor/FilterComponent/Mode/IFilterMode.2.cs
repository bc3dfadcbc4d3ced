/*
 * Declares a filter mode that Init sets up from an inv_filter_component and that returns a list
 * from Filter when given a list of vinventory rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    /// <summary>
    /// 筛选方式算法
    /// </summary>
    public interface IFilterMode
    {
        void Init(inv_filter_component component);

        List<vinventory> Filter(List<vinventory> invs);
    }
}
