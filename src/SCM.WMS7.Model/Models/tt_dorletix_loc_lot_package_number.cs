namespace SCM.WMS7.Model.Models
{
    public class tt_dorletix_loc_lot_package_number
    {
    }
}
