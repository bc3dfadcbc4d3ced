namespace SCM.WMS7.DTO.Enum
{
    public enum SqlBusType
    {
        ProduceDayWhere,
        AllocateWhere,
        OrderType,
        PrintStatistic,
    }
}
