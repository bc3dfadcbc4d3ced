namespace SCM.WMS7.DTO.DefaultHandler
{
    public interface ISourceWorkContext
    {
    }
}
