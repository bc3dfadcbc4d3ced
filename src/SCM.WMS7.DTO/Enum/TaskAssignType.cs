namespace SCM.WMS7.DTO.Enum
{
    public enum TaskAssignType
    {
        Auto,
        Manual,
    }
}
