namespace SCM.WMS7.Model.Models
{
    public class billing_payable_detail
    {
    }
}
