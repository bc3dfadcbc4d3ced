namespace SCM.WMS7.Model.Models
{
    public class v_stock_pick_yzm_detail
    {
    }
}
