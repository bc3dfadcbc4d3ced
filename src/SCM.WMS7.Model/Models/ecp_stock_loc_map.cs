namespace SCM.WMS7.Model.Models
{
    public class ecp_stock_loc_map
    {
    }
}
