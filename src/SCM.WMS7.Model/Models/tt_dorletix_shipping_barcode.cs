namespace SCM.WMS7.Model.Models
{
    public class tt_dorletix_shipping_barcode
    {
    }
}
