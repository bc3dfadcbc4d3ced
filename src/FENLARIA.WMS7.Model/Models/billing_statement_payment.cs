namespace FENLARIA.WMS7.Model.Models
{
    public class billing_statement_payment
    {
    }
}
