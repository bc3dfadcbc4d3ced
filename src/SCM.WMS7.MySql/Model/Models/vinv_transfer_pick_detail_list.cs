namespace SCM.WMS7.MySql.Model.Models
{
    public class vinv_transfer_pick_detail_list
    {
    }
}
