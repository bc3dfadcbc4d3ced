namespace SCM.WMS7.DTO.View.Export
{
    public class DistributionCheckProcess
    {
    }
}
