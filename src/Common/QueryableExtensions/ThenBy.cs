namespace SCM.WMS7.Service.Common.QueryableExtensions
{
    public class ThenBy
    {
    }
}
