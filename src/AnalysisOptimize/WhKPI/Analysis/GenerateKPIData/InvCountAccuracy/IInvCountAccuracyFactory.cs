/*
 * Returns the InvCountAccuracyBase instance that matches an AccuracyInvCountCalculateWay value.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    /// <summary>
    /// 库存盘点准确率计算类工厂
    /// </summary>
    public interface IInvCountAccuracyFactory
    {
        InvCountAccuracyBase Create(AccuracyInvCountCalculateWay  calculateWay);
    }
}
