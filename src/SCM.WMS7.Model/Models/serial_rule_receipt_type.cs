namespace SCM.WMS7.Model.Models
{
    public class serial_rule_receipt_type
    {
    }
}
