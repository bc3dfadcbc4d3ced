namespace SCM.WMS7.Model.Models
{
    public class abnormal_work_order_status
    {
    }
}
