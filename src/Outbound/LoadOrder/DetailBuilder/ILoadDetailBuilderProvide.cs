namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    public interface ILoadDetailBuilderProvide
    {
    }
}
