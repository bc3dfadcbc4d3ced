namespace SCM.WMS7.Model.Models
{
    public class temp_redirected_pick_detail
    {
    }
}
