namespace SCM.WMS7.DTO.Output
{
    public class CaseSamplingInspectionStatisticalDTO
    {
    }
}
