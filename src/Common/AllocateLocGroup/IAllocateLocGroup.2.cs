/*
 * Declares a step that is configured with an allocate_rule_detail through Init. GenerateInvs maps
 * a sequence of vinventory rows to another vinventory sequence.
 */
using System.Collections.Generic;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.AllocateLocGroup
{
    public interface IAllocateLocGroup
    {
        /// <summary>
        /// 生成任务数据
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        IEnumerable<vinventory> GenerateInvs(IEnumerable<vinventory> invs);

        void Init(allocate_rule_detail rule);
    }
}
