namespace SCM.WMS7.EFEx
{
    public class UnitOfWork<T>
    {
    }
}
