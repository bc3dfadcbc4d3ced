/*
 * Factory producing the IPreLoadProcessor, whose PreLoad loads the cache.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor;

/// <summary>
/// 缓存加载器工厂
/// </summary>
public interface IPreLoadProcessorFactory
{
   IPreLoadProcessor CreateInstance();
}
