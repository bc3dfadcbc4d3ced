namespace SCM.WMS7.Model.Models
{
    public class v_device_interactive_task
    {
    }
}
