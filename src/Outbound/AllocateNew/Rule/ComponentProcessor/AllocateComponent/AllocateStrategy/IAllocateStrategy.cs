using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy;

/// <summary>
/// 分配策略
/// </summary>
public interface IAllocateStrategy
{
    /// <summary>
    /// 设置分配控制器
    /// </summary>
    /// <param name="control"></param>
    void SetControl(AllocateControl.IAllocateControl control);

    /// <summary>
    /// 判断是否分配完
    /// </summary>
    bool IsComplete { get; }

    /// <summary>
    /// 分配
    /// 
    /// </summary>
    /// <param name="invs">库存</param>
    /// <returns>过滤后的库存</returns>
    List<AllocateResultData> Allocate(List<vinventory> invs);
}
