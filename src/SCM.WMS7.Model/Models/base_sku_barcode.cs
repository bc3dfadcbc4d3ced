namespace SCM.WMS7.Model.Models
{
    public class base_sku_barcode
    {
    }
}
