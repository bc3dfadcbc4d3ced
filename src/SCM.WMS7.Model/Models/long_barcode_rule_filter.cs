namespace SCM.WMS7.Model.Models
{
    public class long_barcode_rule_filter
    {
    }
}
