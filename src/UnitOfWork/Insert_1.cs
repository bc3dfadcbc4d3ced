namespace SCM.WMS7.Service.UnitOfWork
{
    public class Insert<T>
    {
    }
}
