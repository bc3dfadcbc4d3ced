/*
 * GetPeriodData takes no arguments and returns a PeriodData object.
 */
namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    public interface IGenerateData
    {
        PeriodData GetPeriodData();
    }
}
