namespace SCM.WMS7.Service.PickTask
{
    public class WavePickTaskService
    {
    }
}
