namespace SCM.WMS7.Model.Models
{
    public class ob_order_type_wo_flow
    {
    }
}
