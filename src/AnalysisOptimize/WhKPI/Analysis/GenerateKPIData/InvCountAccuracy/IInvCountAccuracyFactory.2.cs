/*
 * Declares a factory that returns an InvCountAccuracyBase chosen by AccuracyInvCountCalculateWay.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    public interface IInvCountAccuracyFactory
    {
        InvCountAccuracyBase Create(AccuracyInvCountCalculateWay calculateWay);
    }
}
