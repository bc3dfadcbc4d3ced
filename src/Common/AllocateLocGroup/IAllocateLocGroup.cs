using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.AllocateLocGroup
{
    /// <summary>
    /// 分配库位组
    /// </summary>
    public interface IAllocateLocGroup
    {
        /// <summary>
        /// 生成库存
        /// </summary>
        /// <param name="invs">库存</param>
        /// <returns></returns>
        IEnumerable<vinventory> GenerateInvs(IEnumerable<vinventory> invs);

        /// <summary>
        /// Must be called with the allocation rule detail before GenerateInvs is called.
        /// </summary>
        void Init(allocate_rule_detail rule);
    }
}
