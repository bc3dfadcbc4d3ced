namespace SCM.WMS7.Model.Models
{
    public class sku_outbound_analysis_status
    {
    }
}
