namespace SCM.WMS7.Model.Models
{
    public class garbetro_wcs_equipment_failure_confirm
    {
    }
}
