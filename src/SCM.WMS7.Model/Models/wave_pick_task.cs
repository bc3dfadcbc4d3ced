namespace SCM.WMS7.Model.Models
{
    public class wave_pick_task
    {
    }
}
