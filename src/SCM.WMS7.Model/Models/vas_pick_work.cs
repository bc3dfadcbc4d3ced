namespace SCM.WMS7.Model.Models
{
    public class vas_pick_work
    {
    }
}
