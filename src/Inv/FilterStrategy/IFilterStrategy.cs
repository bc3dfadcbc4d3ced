using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.FilterStrategy;

/// <summary>
/// 库存过滤策略(默认为任意数量库存)
/// </summary>
public interface IFilterStrategy
{
    /// <summary>
    /// 过滤库存
    /// </summary>
    /// <returns></returns>
    List<vinventory> Filter(List<vinventory> invs);
}
