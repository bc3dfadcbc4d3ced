/*
 * Declares a provider that is initialised with a list of rule ids, after which GetFilterComponent
 * returns the inventory filter components.
 */
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide
{
    public interface IComponentRelationDataProvide
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleIds"></param>
        /// <returns></returns>
        void Init(List<string> ruleIds);

        List<inv_filter_component> GetFilterComponent();
    }
}
