namespace SCM.WMS7.Model.Models
{
    public class vscr_sku_filter_list
    {
    }
}
