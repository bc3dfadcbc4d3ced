namespace SCM.WMS7.DTO.Attributes
{
    public static class NODENAME
    {
    }
}
