namespace SCM.WMS7.Model.Models
{
    public static class purchase_order_detail
    {
    }
}
