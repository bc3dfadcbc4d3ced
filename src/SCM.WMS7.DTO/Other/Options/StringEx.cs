namespace SCM.WMS7.DTO.Other.Options
{
    public static class StringEx
    {
    }
}
