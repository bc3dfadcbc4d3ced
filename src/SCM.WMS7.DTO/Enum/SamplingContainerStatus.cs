namespace SCM.WMS7.DTO.Enum
{
    public enum SamplingContainerStatus
    {
        Finished,
        AlreadyTaskGenerated,
        Sampling,
        SamplingFinished,
        Distributed,
        Done,
    }
}
