namespace SCM.WMS7.DTO.Enum
{
    public enum CompleteSetStatus
    {
        Uniform,
        PartialSet,
        CompleteSet,
    }
}
