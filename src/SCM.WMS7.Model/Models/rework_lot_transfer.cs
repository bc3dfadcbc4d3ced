namespace SCM.WMS7.Model.Models
{
    public class rework_lot_transfer
    {
    }
}
