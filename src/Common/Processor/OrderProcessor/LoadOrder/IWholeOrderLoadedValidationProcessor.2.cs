/*
 * Set up with an order id, then reports whether the whole order is loaded.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder
{
    /// <summary>
    /// 整单装车验证
    /// </summary>
    public interface IWholeOrderLoadedValidationProcessor
    {
        void Init(string orderId);

        bool IsAllOrderLoaded { get;  }
    }
}
