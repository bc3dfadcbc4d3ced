namespace SCM.WMS7.DTO.Enum
{
    public enum LoadOrderStatus
    {
        Load,
        New,
        PartLoad,
        Shipped,
        PartShipped,
        Closed,
        Open,
        Send,
        Finish,
    }
}
