/*
 * Computes simulation result data for the run named by UniqueId and receives step data through the
 * inherited collect-factory setter.
 */
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// 模拟结果数据计算接口
    /// </summary>
    public interface ISimulateResultProcess : IHasDataCollect
    {
        string UniqueId { get; }
        void Calculate();
    }
}
