namespace SCM.WMS7.Service.SqlFactory
{
    public class CreateInstance<T>
    {
    }
}
