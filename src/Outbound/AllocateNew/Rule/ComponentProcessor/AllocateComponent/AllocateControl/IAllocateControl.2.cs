using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    /// <summary>
    /// 分配控制
    /// </summary>
    public interface IAllocateControl
    {
        /// <summary>
        /// 是否可以再分配
        /// </summary>
        /// <param name="alloateQty"></param>
        /// <param name="surplusQty"></param>
        /// <returns></returns>
        bool IsCanAllocate(decimal alloateQty, decimal surplusQty);

        /// <summary>
        /// 是否已完成
        /// </summary>
        /// <returns></returns>
        bool IsCompleted(decimal surplusQty);
    }
}
