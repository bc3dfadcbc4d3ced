/*
 * Declares two interfaces. One lets an object receive a business list log. The other supplies
 * inventory in batches for an allocation rule and carries a settable surplus quantity.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public interface IHasLog
    {
        void SetLog(IBusinessListLog log);
    }
    /// <summary>
    /// 提供库存数据
    /// </summary>
    public interface IInvProvide
    {
        allocate_rule_detail Rule { get; }

        decimal SurplusQty { get; set; }
        IEnumerable<List<vinventory>> GetInvs();

        List<AllocateInvData> GetAllocateInvDatas(List<vinventory> invs);
    }
}
