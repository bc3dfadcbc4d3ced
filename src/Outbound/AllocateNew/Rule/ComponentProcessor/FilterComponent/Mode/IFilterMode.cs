using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    /// <summary>
    /// 库存筛选模式
    /// 一个库存筛选组件由 一种或多种库存筛选模式 与 一种或多种库存筛选策略组成
    /// 库存筛选模式包括 金额筛选 重量筛选 体积筛选 数量筛选 条件筛选（后期可扩展自定义筛选）
    /// 主要功能 有 多条件匹配（and or 关系处理）筛选库存
    /// </summary>
    public interface IFilterMode
    {
        /// <summary>
        /// Must be called before Filter. It supplies the component whose settings drive the
        /// filtering.
        /// </summary>
        void Init(inv_filter_component component);

        /// <summary>
        /// Returns the inventory that passes. The result may be shorter than the input, or empty.
        /// </summary>
        List<vinventory> Filter(List<vinventory> invs);
    }
}
