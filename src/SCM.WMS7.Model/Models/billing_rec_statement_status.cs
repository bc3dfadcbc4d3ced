namespace SCM.WMS7.Model.Models
{
    public class billing_rec_statement_status
    {
    }
}
