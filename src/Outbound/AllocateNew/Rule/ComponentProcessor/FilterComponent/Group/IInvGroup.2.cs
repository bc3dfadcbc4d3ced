using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    /// <summary>
    /// 库存分组
    /// </summary>
    public interface IInvGroup
    {
        /// <summary>
        /// 分组
        /// </summary>
        void Group(List<vinventory> invs);

        /// <summary>
        /// 是否存在下一个分组
        /// </summary>
        bool HasNextGroup { get; }

        /// <summary>
        /// 下一个分组
        /// </summary>
        void NextGroup();

        /// <summary>
        /// 组内的库存
        /// </summary>
        List<vinventory> GroupInvs { get; }
    }
}
