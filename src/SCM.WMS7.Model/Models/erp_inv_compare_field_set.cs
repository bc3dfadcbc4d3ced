namespace SCM.WMS7.Model.Models
{
    public class erp_inv_compare_field_set
    {
    }
}
