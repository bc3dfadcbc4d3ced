namespace SCM.WMS7.Model.Models
{
    public class shipping_serial_detail_history
    {
    }
}
