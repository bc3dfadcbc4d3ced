namespace SCM.WMS7.Model.Models
{
    public class receipt_serial_detail_history
    {
    }
}
