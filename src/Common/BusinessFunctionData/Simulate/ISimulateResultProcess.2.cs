/*
 * Declares a simulation process that exposes a UniqueId, runs Calculate and accepts a data-collect
 * factory. A factory chooses the process by SimulateOperate.
 */
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public interface ISimulateResultProcess : IHasDataCollect
    {
        string UniqueId { get; }

        /// <summary>
        /// 执行计算.
        /// </summary>
        void Calculate();
    }
    
    public interface ISimulateResultProcessFactory
    {
        ISimulateResultProcess Create(SCM.WMS7.DTO.Enum.SimulateOperate operate);
    }
}
