namespace SCM.WMS7.Model.Models
{
    public class inv_arrange_pick_detail
    {
    }
}
