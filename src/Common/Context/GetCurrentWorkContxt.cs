namespace SCM.WMS7.Service.Common.Context
{
    public class GetCurrentWorkContxt<T>
    {
    }
}
