namespace SCM.WMS7.DTO.Other.ClientPrint
{
    public static class IsTure
    {
    }
}
