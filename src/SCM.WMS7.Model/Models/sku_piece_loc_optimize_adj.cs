namespace SCM.WMS7.Model.Models
{
    public class sku_piece_loc_optimize_adj
    {
    }
}
