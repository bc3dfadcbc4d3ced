/*
 * Declares WorkHourOprationDesc, a public class with no members or behaviour.
 */
namespace SCM.WMS7.Service.AnalysisOptimize.StandardOperatingTime
{
    public class WorkHourOprationDesc
    {
    }
}
