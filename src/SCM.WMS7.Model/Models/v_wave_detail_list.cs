namespace SCM.WMS7.Model.Models
{
    public class v_wave_detail_list
    {
    }
}
