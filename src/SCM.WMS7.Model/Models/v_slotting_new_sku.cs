namespace SCM.WMS7.Model.Models
{
    public class v_slotting_new_sku
    {
    }
}
