namespace SCM.WMS7.Model.Models
{
    public class v_loc_right_list
    {
    }
}
