namespace SCM.WMS7.Model.WhKPIData
{
    /// <summary>
    /// How a KPI rule assesses its values (ASSESSMENT_DIMENSION, compared with the member's ordinal code).
    /// </summary>
    public enum AssessmentDimension
    {
        /// <summary>The values as they are.</summary>
        Val,

        /// <summary>Absolute values.</summary>
        AbsVal,
    }
}
