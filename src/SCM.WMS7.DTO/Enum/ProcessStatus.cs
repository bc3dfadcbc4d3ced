namespace SCM.WMS7.DTO.Enum
{
    public enum ProcessStatus
    {
        Processing,
        Complete,
        New,
        Lock,
        Doing,
        Fail,
        Unprocessed,
        AutoGeneratePutawayTask,
        Executing,
        Finish,
        NotStart,
    }
}
