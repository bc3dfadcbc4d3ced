namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A task assignment rule's TASK_GET_MODE, compared as the member's number: "10" is the mode whose
    /// tasks are assigned to the user when auto assignment is on, "20" the mode of tasks the user
    /// gets from the areas of the rule (DorletixService's task lists).
    /// </summary>
    public enum TaskAssignType
    {
        Auto = 10,
        Manual = 20,
    }
}
