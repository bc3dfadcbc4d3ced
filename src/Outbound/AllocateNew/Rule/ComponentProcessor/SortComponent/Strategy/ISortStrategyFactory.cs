using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.SortStrategy;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy
{
    /// <summary>
    /// 分配排序策略
    /// 一个排序组件由 一种排序模式但多种排序策略构成
    /// 包括 混合策略排序 条件排序 单据优先级排序 可用量排序 按库位编号排序 按库位分类排序 可尝试 按库存用量排序
    /// 按动态释放日期排序 按分配新鲜度排序 按入库先后顺序排序 按定义的混合策略排序
    /// </summary>
    public interface ISortStrategyFactory
    {
        /// <summary>
        /// 创建 分配排序策略
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        ISortStrategy CreateStrategy(inv_sort_component component);
    }
}
