namespace SCM.WMS7.Model.Models
{
    public class tt_valvatra_maintenance_order
    {
    }
}
