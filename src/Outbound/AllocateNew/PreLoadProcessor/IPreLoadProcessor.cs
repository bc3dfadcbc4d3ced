namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor;

/// <summary>
/// 缓存加载器 该接口类为解决不同的维度为保持流程统一性而存在
/// </summary>
public interface IPreLoadProcessor
{
    /// <summary>
    /// Runs the preload for this dimension.
    /// </summary>
    void PreLoad();
}
