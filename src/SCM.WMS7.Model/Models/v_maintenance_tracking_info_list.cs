namespace SCM.WMS7.Model.Models
{
    public class v_maintenance_tracking_info_list
    {
    }
}
