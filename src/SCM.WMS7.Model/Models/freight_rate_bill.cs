namespace SCM.WMS7.Model.Models
{
    public class freight_rate_bill
    {
    }
}
