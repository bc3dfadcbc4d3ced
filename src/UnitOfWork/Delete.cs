namespace SCM.WMS7.Service.UnitOfWork
{
    public class Delete<T>
    {
    }
}
