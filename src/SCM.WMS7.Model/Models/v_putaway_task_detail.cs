namespace SCM.WMS7.Model.Models
{
    public class v_putaway_task_detail
    {
    }
}
