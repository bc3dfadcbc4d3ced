using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    /// <summary>
    /// 排序模式
    /// 一个排序组件由 一种排序模式但多种排序策略构成
    /// 排序模式包括  混合排序 按指定顺序排序
    /// 原来规则组件 中排序策略模式 包括 条件排序 单据优先级排序  可用量排序 按库位编号排序 按库位分类排序 按优尝试 按库存用量排序 按动态释放日期排序 按分配新鲜度排序 按入库先后顺序排序   按混合策略排序
    /// </summary>
    public interface ISortMode
    {
        /// <summary>
        /// Must be called before Sort. It supplies the sort component and its strategies.
        /// </summary>
        void Init(inv_sort_component component);

        /// <summary>
        /// Returns the inventory in allocation order. Later steps take stock from the front of this
        /// list first.
        /// </summary>
        List<vinventory> Sort(List<vinventory> invs);
    }
}
