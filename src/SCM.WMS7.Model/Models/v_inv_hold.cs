namespace SCM.WMS7.Model.Models
{
    public class v_inv_hold
    {
    }
}
