namespace SCM.WMS7.Model.Models
{
    public class v_contract_rate_list
    {
    }
}
