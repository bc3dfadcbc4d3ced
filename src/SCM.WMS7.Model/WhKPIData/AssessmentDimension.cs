namespace SCM.WMS7.Model.WhKPIData
{
    public static class AssessmentDimension
    {
    }
}
