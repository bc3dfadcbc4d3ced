namespace SCM.WMS7.DTO.DefaultHandler
{
    public class BackgroudThreadContext
    {
    }
}
