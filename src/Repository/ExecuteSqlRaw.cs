namespace SCM.WMS7.Service.Repository
{
    public class ExecuteSqlRaw
    {
    }
}
