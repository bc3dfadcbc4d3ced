namespace SCM.WMS7.Model.Models
{
    public class billing_pay_statement_status
    {
    }
}
