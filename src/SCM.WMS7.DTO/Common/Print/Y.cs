namespace SCM.WMS7.DTO.Common.Print
{
    public static class Y
    {
    }
}
