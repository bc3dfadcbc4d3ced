namespace SCM.WMS7.DTO.Enum
{
    public enum SkuMutexType
    {
        Putaway,
        Receiving,
        Review,
        Carton,
    }
}
