/*
 * Declares a single parameterless PreLoad method with no return value.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    /// <summary>
    /// 需要进行数据混合预加载的
    /// </summary>
    public interface IPreLoadProcessor
    {
        void PreLoad();
    }
}
