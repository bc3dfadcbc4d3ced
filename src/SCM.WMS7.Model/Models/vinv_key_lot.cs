namespace SCM.WMS7.Model.Models
{
    public class vinv_key_lot
    {
    }
}
