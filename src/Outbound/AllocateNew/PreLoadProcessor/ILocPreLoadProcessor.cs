/*
 * Location preloader that receives the location ids through Init.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor;

/// <summary>
/// 储位预加载器
/// </summary>
public interface ILocPreLoadProcessor
{
    void Init(List<string> locIds);
}
