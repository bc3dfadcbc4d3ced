namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names task dispatch strategies such as sequence, shortest path and putaway priorities.
    /// </summary>
    public enum TaskDispatchStrategy
    {
        SequenceStrategy,
        ShortestPath,
        PutawayPriority,
        PutawayBufferPriority,
        ReturnloacPriority,
    }
}
