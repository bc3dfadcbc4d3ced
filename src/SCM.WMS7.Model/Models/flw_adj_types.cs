namespace SCM.WMS7.Model.Models
{
    public class flw_adj_types
    {
    }
}
