namespace SCM.WMS7.Service.Common.Remote.Dashboard
{
    public interface IServiceOutBound
    {
    }
}
