namespace SCM.WMS7.Model.Models
{
    public class vinv_sku_query_hold
    {
    }
}
