namespace SCM.WMS7.Model.Models
{
    public class inventory_transfer_serial
    {
    }
}
