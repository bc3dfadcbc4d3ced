namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names operation descriptions for the processing steps of task generation rules.
    /// </summary>
    public enum TaskGenerationRuleOperationDesc
    {
        TaskGenerationRuleProcessDetail,
        DetailDefaultProcess,
        DetailExeProcess,
    }
}
