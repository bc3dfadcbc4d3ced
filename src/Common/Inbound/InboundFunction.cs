namespace SCM.WMS7.Service.Common.Inbound
{
    public class InboundFunction
    {
    }
}
