namespace SCM.WMS7.Service.Common.File
{
    public class Delete
    {
    }
}
