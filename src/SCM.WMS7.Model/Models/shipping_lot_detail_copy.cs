namespace SCM.WMS7.Model.Models
{
    public static class shipping_lot_detail_copy
    {
    }
}
