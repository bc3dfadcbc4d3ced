namespace SCM.WMS7.Model.Models
{
    public class cnt_gen_id
    {
    }
}
