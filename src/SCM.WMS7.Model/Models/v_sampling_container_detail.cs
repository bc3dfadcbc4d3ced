namespace SCM.WMS7.Model.Models
{
    public class v_sampling_container_detail
    {
    }
}
