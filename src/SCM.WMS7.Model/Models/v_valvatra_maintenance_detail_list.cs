namespace SCM.WMS7.Model.Models
{
    public class v_valvatra_maintenance_detail_list
    {
    }
}
