namespace SCM.WMS7.Model.Models
{
    public class inv_lot_loc_lpn_case
    {
    }
}
