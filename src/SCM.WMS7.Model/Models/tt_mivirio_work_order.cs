namespace SCM.WMS7.Model.Models
{
    public class tt_mivirio_work_order
    {
    }
}
