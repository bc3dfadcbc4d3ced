namespace SCM.WMS7.DTO.Enum
{
    public enum OrderSourceType
    {
        NEW_ORDER,
    }
}
