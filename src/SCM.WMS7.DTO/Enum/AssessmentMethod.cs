namespace SCM.WMS7.DTO.Enum
{
    /// <summary>How a warehouse KPI rule assesses (wh_kpi_rule.ASSESSMENT_WAY); one per KPI data generator
    /// (GenerateKPIDataAccuracy, GenerateKPIDataTimeliness).</summary>
    public enum AssessmentMethod
    {
        Accuracy,
        Timeliness,
    }
}
