namespace SCM.WMS7.Model.Models
{
    public class garbetro_wcs_task_confirm
    {
    }
}
