namespace SCM.WMS7.DTO._Core.EventTrigger
{
    public class WaveLifeCycleService
    {
    }
}
