using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl;

/// <summary>
/// 分配库存数量控制器
/// </summary>
public interface IAllocateControl
{

    /// <summary>
    /// 是否可以进行分配
    /// </summary>
    /// <param name="alloateQty">当前未分配的数量</param>
    /// <returns>返回  未分配数量>分配数量配置 时则允许分配</returns>
    bool IsCanAllocate(decimal alloateQty, decimal surplusQty);


    /// <summary>
    /// 是否分配完 如存在存储量=分配数量重量控制 告知操作可以提前结束数据处理
    /// </summary>
    /// <param name="surplusQty"></param>
    /// <returns></returns>
    bool IsCompleted(decimal surplusQty);

}

/// <summary>
/// 分配数量控制器工厂
/// </summary>
public interface IAllocateControlFactory
{
    /// <summary>
    /// Builds the quantity control set up by this component.
    /// </summary>
    IAllocateControl Create(allocate_component component);
}
