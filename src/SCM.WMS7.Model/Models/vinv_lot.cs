namespace SCM.WMS7.Model.Models
{
    public class vinv_lot
    {
    }
}
