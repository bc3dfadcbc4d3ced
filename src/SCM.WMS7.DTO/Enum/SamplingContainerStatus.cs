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
        复核中,
        已复核,
        已结束,
    }
}
