namespace SCM.WMS7.Model.Models
{
    public class task_generate_detail_excute
    {
    }
}
