using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.TempUsed
{
    /// <summary>
    /// 已经被过程使用掉的库存
    /// </summary>
    public interface IInvUsedService
    {
        /// <summary>
        /// 设置重置额外处理过程
        /// </summary>
        /// <param name="resetAdditionProcess"></param>
        void SetResetAdditionProcess(IDataProcess<IInvUsedService> resetAdditionProcess);
        /// <summary>
        /// 记录库存数量
        /// </summary>
        /// <param name="inv"></param>
        /// <param name="qty"></param>
        void Record(vinventory inv, decimal qty);
        /// <summary>
        /// 记录库位数量
        /// </summary>
        /// <param name="invKey"></param>
        /// <param name="qty"></param>
        void Record(string invKey, decimal qty);
        /// <summary>
        /// 对库存数量进行减少
        /// </summary>
        /// <param name="inv"></param>
        void Reduce(vinventory inv);

        /// <summary>
        /// Reset takes no arguments. Extra work on reset comes from the process passed to
        /// SetResetAdditionProcess, which is typed on this service.
        /// </summary>
        void Reset();
    }
}
