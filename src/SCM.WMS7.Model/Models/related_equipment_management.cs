namespace SCM.WMS7.Model.Models
{
    public class related_equipment_management
    {
    }
}
