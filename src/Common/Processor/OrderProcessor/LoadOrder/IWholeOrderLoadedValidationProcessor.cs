/*
 * Checks, for the order given to Init, whether all of it has been loaded.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder
{
    /// <summary>
    /// 整单装车验证联
    /// </summary>
    public interface IWholeOrderLoadedValidationProcessor
    {
        void Init(string orderId);

        bool IsAllOrderLoaded { get; }
    }
}
