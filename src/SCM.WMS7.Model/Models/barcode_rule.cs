namespace SCM.WMS7.Model.Models
{
    public class barcode_rule
    {
    }
}
