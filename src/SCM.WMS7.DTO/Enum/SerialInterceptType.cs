namespace SCM.WMS7.DTO.Enum
{
    public enum SerialInterceptType
    {
        Purchase,
        Shipping,
        Return,
    }
}
