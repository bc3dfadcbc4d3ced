namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the task assignment rule modes Assgin and Assigned, valued zero and one.
    /// </summary>
    public enum TaskAssignRuleMode
    {
        Assgin,
        Assigned,
    }
}
