namespace SCM.WMS7.Model.Models
{
    public class tt_dalbedex_quality_detail
    {
    }
}
