namespace SCM.WMS7.Model.Models
{
    public class v_abc_inv_loc_diff_detail
    {
    }
}
