namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayType
    {
        ByAll,
        RepPutaway,
        MovePutaway,
    }
}
