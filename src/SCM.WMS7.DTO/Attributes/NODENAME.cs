namespace SCM.WMS7.DTO.Attributes
{
    /// <summary>Node names of a rule's settings.</summary>
    public static class NODENAME
    {
        public const string WS_ASSIGNMENT_RULE_ID = "WS_ASSIGNMENT_RULE_ID";
        public const string MODULE = "MODULE";
        public const string TASK_DIMENSION = "TASK_DIMENSION";
    }
}
