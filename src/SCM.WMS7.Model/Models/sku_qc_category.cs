namespace SCM.WMS7.Model.Models
{
    public class sku_qc_category
    {
    }
}
