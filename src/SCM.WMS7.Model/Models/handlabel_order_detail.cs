namespace SCM.WMS7.Model.Models
{
    public class handlabel_order_detail
    {
    }
}
