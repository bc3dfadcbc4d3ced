namespace SCM.WMS7.Model.Models
{
    public class event_log
    {
    }
}
