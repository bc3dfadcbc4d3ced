namespace SCM.WMS7.Model.Models
{
    public class shipping_equipment_detail
    {
    }
}
