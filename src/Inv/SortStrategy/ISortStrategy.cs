using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.SortStrategy;

/// <summary>
/// 库存排序策略(默认置顶策略)
/// </summary>
public interface ISortStrategy
{
    /// <summary>
    /// 库存排序
    /// </summary>
    /// <param name="invs"></param>
    /// <returns></returns>
    List<vinventory> Sort(List<vinventory> invs);
}
