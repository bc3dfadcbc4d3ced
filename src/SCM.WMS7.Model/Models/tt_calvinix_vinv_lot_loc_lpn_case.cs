namespace SCM.WMS7.Model.Models
{
    public class tt_calvinix_vinv_lot_loc_lpn_case
    {
    }
}
