namespace SCM.WMS7.Model.Models
{
    public class vinv_lot_loc_lpn
    {
    }
}
