/*
 * Command processor whose Exceute takes no argument; the order id is supplied through Init.
 */
using SCM.WMS7.Common.Tools;
using SCM.WMS7.Service.Common.Id;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 主体是单对象，可能需要处理其他期他单据
    /// </summary>
    public interface IMutilOrderCommandProcessor : ICommandProcessor
    {
        void Init(string orderId);
    }
}
