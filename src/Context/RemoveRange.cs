namespace SCM.WMS7.Service.Context
{
    public class RemoveRange
    {
    }
}
