namespace SCM.WMS7.Model.Models
{
    public class wave_stockup_lpn_sampled_dtl
    {
    }
}
