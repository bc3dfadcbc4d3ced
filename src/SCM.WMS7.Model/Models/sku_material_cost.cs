namespace SCM.WMS7.Model.Models
{
    public class sku_material_cost
    {
    }
}
