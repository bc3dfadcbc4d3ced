/*
 * Declares a provider of one decimal value that can be initialised, read and set.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide
{
    /// <summary>
    /// 含义参考分配优化文档
    /// </summary>
    public interface IPassageProvide
    {
        void Init();
        decimal Get();
        void Set(decimal p);
    }
}
