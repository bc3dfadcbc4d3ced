namespace SCM.WMS7.Model.Models
{
    public class flw_cnt_types
    {
    }
}
