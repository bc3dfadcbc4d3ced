namespace SCM.WMS7.Model.Models
{
    public class tt_transfer_order_detail
    {
    }
}
