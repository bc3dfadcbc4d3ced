namespace SCM.WMS7.Model.Models
{
    public class purchase_contract
    {
    }
}
