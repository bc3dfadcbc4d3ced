namespace SCM.WMS7.Model.Models
{
    public class tt_valvatra_emergency_lack_material
    {
    }
}
