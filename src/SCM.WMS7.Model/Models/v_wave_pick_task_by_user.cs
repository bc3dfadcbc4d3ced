namespace SCM.WMS7.Model.Models
{
    public class v_wave_pick_task_by_user
    {
    }
}
