namespace SCM.WMS7.Model.Models
{
    public class oms_trans_data
    {
    }
}
