namespace SCM.WMS7.Model.Models
{
    public class device_interactive_task
    {
    }
}
