namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a sampling container and its task (sampling_container.STATUS,
    /// sampling_container_task.STATUS, the rows of sampling_container_status; int columns). A new
    /// container and its task are stored as 10; a task may be cancelled at 20 or 30 and is refused
    /// at 10 with the message that CancelSampling gives for Distributed; the personal open tasks are
    /// 10 and 20. AlreadyTaskGenerated is the state a cancelled sampling returns to, as Distributed
    /// is in CancelSampling; 复核中 and 已复核 are the sampling and finished states that have
    /// differences; Finished and 已结束 are refused with Done's message.
    /// </summary>
    public enum SamplingContainerStatus
    {
        Distributed = 10,
        AlreadyTaskGenerated = 10,
        Sampling = 20,
        复核中 = 20,
        SamplingFinished = 30,
        已复核 = 30,
        Done = 40,
        Finished = 40,
        已结束 = 40,
    }
}
