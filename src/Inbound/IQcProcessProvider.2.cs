/*
 * Base provider: LoadProcessData takes no arguments and returns nothing.
 */
namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 抽象的生成过程
    /// </summary>
    public interface IQcProcessProvider
    {
        void LoadProcessData();
    }
}
