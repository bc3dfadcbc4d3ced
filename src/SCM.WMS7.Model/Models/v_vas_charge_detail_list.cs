namespace SCM.WMS7.Model.Models
{
    public class v_vas_charge_detail_list
    {
    }
}
