/*
 * Single method that produces a PeriodData object.
 */
namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    public interface IGenerateData
    {
       PeriodData GetPeriodData();
    }
}
