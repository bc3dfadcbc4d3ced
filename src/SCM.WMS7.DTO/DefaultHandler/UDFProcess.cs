namespace SCM.WMS7.DTO.DefaultHandler
{
    public static class UDFProcess
    {
    }
}
