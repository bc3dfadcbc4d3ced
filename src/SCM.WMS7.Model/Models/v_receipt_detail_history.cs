namespace SCM.WMS7.Model.Models
{
    public class v_receipt_detail_history
    {
    }
}
