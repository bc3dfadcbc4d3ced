namespace SCM.WMS7.Service.Common.EventProcess
{
    public class EventMessagePublisher
    {
    }
}
