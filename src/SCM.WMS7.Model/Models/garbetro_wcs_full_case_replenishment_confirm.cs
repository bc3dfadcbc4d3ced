namespace SCM.WMS7.Model.Models
{
    public class garbetro_wcs_full_case_replenishment_confirm
    {
    }
}
