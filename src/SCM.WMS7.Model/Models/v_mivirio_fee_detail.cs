namespace SCM.WMS7.Model.Models
{
    public class v_mivirio_fee_detail
    {
    }
}
