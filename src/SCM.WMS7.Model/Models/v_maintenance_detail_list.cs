namespace SCM.WMS7.Model.Models
{
    public class v_maintenance_detail_list
    {
    }
}
