namespace SCM.WMS7.DTO.Enum
{
    public enum WorkBenchTaskDimension
    {
        SO,
        EXTD01,
        UA,
        OA,
        EXTD900,
        Order,
    }
}
