namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;

/// <summary>
/// 管理组件流程处理器产生的临时数据
/// 条件 引入了其他模块的代码 增加了缓存重载和引入了状态的概念
/// </summary>
public interface ITemporaryDataProcessor
{
    /// <summary>
    /// Clears the temporary data left by the component processors.
    /// </summary>
    void ClearData();
}
