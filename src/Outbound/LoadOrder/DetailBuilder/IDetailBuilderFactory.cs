/*
 * Picks an IDetailBuilder by the mode string passed to Create.
 */
namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    /// <summary>
    /// 创造 装车单明显构造处理对象
    /// </summary>
    public interface IDetailBuilderFactory
    {
        IDetailBuilder Create(string mode);
    }
}
